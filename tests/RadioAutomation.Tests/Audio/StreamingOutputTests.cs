/*
 * Checks that a streaming output gives up and reports itself offline when its encoder process
 * exits straight away on every start. The encoder path in the settings store points at a shell
 * script that only exits with status 1, and the source allows two reconnect attempts one second
 * apart. The test then waits for an Offline status that carries a detail message.
 */
using RadioAutomation.Audio;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Tests.Scheduler;

namespace RadioAutomation.Tests.Audio;

public class StreamingOutputTests
{
    [Fact]
    public async Task Stream_whose_encoder_exits_at_once_gives_up_after_its_attempts()
    {
        using var host = new SchedulerHost();
        // An encoder that starts and exits at once, as ffmpeg does when the server can't be reached.
        var ffmpeg = Path.Combine(host.Dir, "ffmpeg");
        await File.WriteAllTextAsync(ffmpeg, "#!/bin/sh\nexit 1\n");
        // Without the user execute bit the script could not be started as a process.
        File.SetUnixFileMode(ffmpeg, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await host.Get<ISettingsStore>().SetAsync("streaming.ffmpeg_path", ffmpeg);
        var id = await host.Get<IStreamingSourceRepository>().UpsertAsync(new StreamingSource
        {
            Name = "Saída", IsOutput = true, Host = "127.0.0.1", Port = 9, Mount = "/radio",
            ReconnectAttempts = 2, ReconnectIntervalSec = 1,
        });
        var streaming = host.Get<StreamingOutputService>();
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // thread that raises StatusChanged.
        var gaveUp = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        streaming.StatusChanged += (_, e) =>
        {
            // Only an Offline status with a detail counts as giving up, so an Offline without a
            // detail is ignored.
            if (e.Status == StreamingStatus.Offline && e.Detail is not null) gaveUp.TrySetResult(e.Detail);
        };

        await streaming.StartAsync(id);

        // The detail must name ffmpeg, and the 15 s limit makes the test fail instead of hanging
        // if no such status arrives.
        Assert.Contains("ffmpeg", await gaveUp.Task.WaitAsync(TimeSpan.FromSeconds(15)));
        await streaming.StopAsync();
    }
}
