// Example of the day-grid generator's library (008 MidiaScheduler/, composed by AddMidiaSchedulerData), which the
// separate grid-scheduling program (MidiaScheduler.exe, not in this repository) calls: over a database in <data folder>,
// it scans the WAV/MP3 files of <music folder>, generates today's grid with one plain template, delivers it to
// <exchange folder> (where the studio's MidiaSchedulerBridge reads it), prints it with the warnings and runs the health check.
// Usage: dotnet run --project examples/MidiaScheduler -- <data folder> <exchange folder> <music folder>
using Microsoft.Extensions.DependencyInjection;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models.MidiaScheduler;
using RadioAutomation.Data;
using RadioAutomation.Data.MidiaScheduler;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: MidiaScheduler <data folder> <exchange folder> <music folder>");
    return 1;
}

Directory.CreateDirectory(args[0]);
using var services = new ServiceCollection().AddMidiaSchedulerData(Path.Combine(args[0], "midia-scheduler.db")).BuildServiceProvider();
var repository = services.GetRequiredService<IMidiaSchedulerRepository>();
var generation = services.GetRequiredService<MsGenerationService>();

var settings = await repository.GetSettingsAsync();
settings.ExchangeFolder = Path.GetFullPath(args[1]);
await repository.SaveSettingsAsync(settings);
await repository.ReplaceSourcesAsync(MsSourceKind.Music, [new MsSource { FolderPath = Path.GetFullPath(args[2]) }]);
if ((await repository.GetTemplatesAsync()).All(t => t.Name != "Músicas"))
    await repository.SaveTemplateAsync(new MsBlockTemplate { Name = "Músicas", Steps = [new MsBlockStep(MsStepKind.Musica, 1)] });

var scan = await generation.RefreshInventoryAsync();
Console.WriteLine($"scan: {scan.Added} added, {scan.Updated} updated, {scan.Unchanged} unchanged, {scan.Invalid} invalid");

var today = DateOnly.FromDateTime(DateTime.Now);
var outcome = await generation.GenerateAsync(new MsGenerationRequest { FirstDay = today });
foreach (var item in outcome.Grades.SelectMany(g => g.Items))
    Console.WriteLine($"{item.Start:HH:mm:ss}  {item.Kind,-10} {item.FilePath}");
foreach (var warning in outcome.Warnings)
    Console.WriteLine($"warning: {warning}");
Console.WriteLine(outcome.ExportError
    ?? $"delivered: {Path.Combine(settings.GetExchangeFolder(), MsGradeFile.FileName(today))}");

foreach (var check in await services.GetRequiredService<MsDiagnosticsService>().RunAsync())
    Console.WriteLine($"check: {check.Level} {check.Area}: {check.Message}");
return 0;
