/*
 * Keeps one live WebSocket per authenticated tablet device, pushes audio engine playback events to
 * all tablets and turns incoming JSON commands into dispatcher calls. Engine events pass through a
 * bounded channel that is drained by a single background loop, which serializes each event once
 * and writes it to every open socket. Each connection first gets a state snapshot, then reads
 * messages until it closes, checks each command's age and permission, acknowledges it and
 * dispatches it outside the read loop. Broadcasts and direct replies share a per-tablet write
 * lock, so the two are never sent on one socket at the same time.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.PadPro.Protocol;
using RadioAutomation.PadPro.Services;
using System.Threading.Channels;

namespace RadioAutomation.PadPro.WebSocket;

/// <summary>
/// Hub central de WebSockets para os tablets RemotePad.
/// Gerencia conexões autenticadas por token, distribui eventos
/// de playback em tempo real e roteia comandos para o engine.
/// </summary>
public sealed class PadWebSocketHub : IDisposable
{
    private readonly IAudioEngine _engine;
    private readonly PadDeviceService _deviceService;
    private readonly PadStateBuilder _stateBuilder;
    private readonly IServiceProvider _services;
    private readonly Channel<PadEvent> _broadcastChannel;

    /// <summary>
    /// Upper limit of 1 MiB (1,048,576 bytes) on the reassembled size of one incoming message.
    /// </summary>
    private const int MaxCommandMessageBytes = 1024 * 1024;

    /// <summary>
    /// Maps a device id to its current connection; there is at most one entry per device.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConnectedTablet> _connections = new();
    private readonly CancellationTokenSource _cts = new();

    public bool HasConnectedTablets => !_connections.IsEmpty;
    public int ConnectedTabletCount => _connections.Count;

    public PadWebSocketHub(
        IAudioEngine engine,
        PadDeviceService deviceService,
        PadStateBuilder stateBuilder,
        IServiceProvider services)
    {
        _engine = engine;
        _deviceService = deviceService;
        _stateBuilder = stateBuilder;
        _services = services;

        // With room for 512 events and DropOldest, a slow broadcast loop loses the oldest events
        // instead of blocking the engine's event handlers. SingleReader holds because only
        // BroadcastLoopAsync reads.
        _broadcastChannel = Channel.CreateBounded<PadEvent>(
            new BoundedChannelOptions(512)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true
            });

        // These handlers run on the engine's threads and only enqueue, so socket writes never
        // happen inside engine callbacks.
        _engine.TrackStarted += (_, e) => EnqueueEvent(PadEvent.PlaybackStarted(e));
        _engine.TrackEnded += (_, e) => EnqueueEvent(PadEvent.PlaybackEnded(e));
        _engine.PositionChanged += (_, e) => EnqueueEvent(PadEvent.PlaybackPosition(e));

        // Inicia loop de broadcast em background
        _ = BroadcastLoopAsync(_cts.Token);
    }

    public async Task AcceptAsync(HttpContext context)
    {
        // Only the first token query value is used; a missing or blank token gets 401 before the
        // socket upgrade.
        var token = context.Request.Query["token"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(token))
        {
            context.Response.StatusCode = 401;
            await context.Response.WriteAsync("Token ausente.");
            return;
        }

        // A failed validation also returns 401 over plain HTTP, so no socket is ever opened for an
        // unknown or disabled device.
        if (!_deviceService.ValidateToken(token, out var device) || device == null)
        {
            context.Response.StatusCode = 401;
            await context.Response.WriteAsync("Token inválido ou dispositivo desativado.");
            return;
        }

        var ws = await context.WebSockets.AcceptWebSocketAsync();

        var tablet = new ConnectedTablet(device.DeviceId, device.ProfileId, device.Permissions, ws);
        // Keyed by device id: a second connection from the same device replaces the first entry,
        // and the older connection's finally block removes only its own entry.
        _connections[device.DeviceId] = tablet;

        try
        {
            // Envia snapshot inicial
            var snapshot = PadEvent.Snapshot(await _stateBuilder.BuildAsync(device.DeviceId, device.ProfileId));
            // The snapshot is sent before the read loop starts, so a tablet has full state before
            // it sees any command replies.
            await tablet.SendAsync(snapshot, CancellationToken.None);

            // Loop de leitura de comandos do tablet
            await ReadLoopAsync(tablet, context.RequestAborted);
        }
        finally
        {
            // Removes the pair only if the stored value is still this tablet; ConnectedTablet has
            // reference equality, so a newer connection for the same device is left in place.
            _connections.TryRemove(new KeyValuePair<string, ConnectedTablet>(device.DeviceId, tablet));
            // Closes only from Open or CloseReceived, because CloseAsync is not valid once the
            // close handshake is complete or the socket is aborted.
            if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Conexão encerrada", CancellationToken.None).ConfigureAwait(false);
        }
    }

    private async Task ReadLoopAsync(ConnectedTablet tablet, CancellationToken ct)
    {
        // One 8 KB buffer is reused for every frame, and each message is put back together in its
        // own MemoryStream.
        var buffer = new byte[8192];

        while (!ct.IsCancellationRequested && tablet.Socket.State == WebSocketState.Open)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await tablet.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (result.MessageType == WebSocketMessageType.Close)
                    return;
                // The size is checked before each write. Example: after 128 full frames, ms holds
                // exactly 1,048,576 bytes, which is still allowed, and any further non-empty frame
                // closes the socket with MessageTooBig.
                if (ms.Length + result.Count > MaxCommandMessageBytes)
                {
                    await tablet.Socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, "Mensagem muito grande.", CancellationToken.None).ConfigureAwait(false);
                    return;
                }
                ms.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            // Binary messages are read in full and then ignored.
            if (result.MessageType != WebSocketMessageType.Text)
                continue;

            var json = Encoding.UTF8.GetString(ms.ToArray());
            await ProcessCommandAsync(tablet, json, ct);
        }
    }

    private async Task ProcessCommandAsync(ConnectedTablet tablet, string json, CancellationToken ct)
    {
        PadCommand? cmd;
        try
        {
            // A parse exception gets an error with no request id, because none could be read.
            cmd = JsonSerializer.Deserialize<PadCommand>(json, PadJson.Options);
        }
        catch
        {
            await tablet.SendAsync(PadEvent.Error(null, "JSON inválido."), ct);
            return;
        }

        if (cmd == null)
            return;

        // Validação de timestamp (anti-replay)
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Example: with now at 10,000,000 ms and TimestampMs at 9,994,000, the difference of 6,000
        // is over 5,000, so the command is rejected as expired.
        if (nowMs - cmd.TimestampMs > 5000)
        {
            await tablet.SendAsync(PadEvent.Error(cmd.RequestId, "Mensagem expirada."), ct);
            return;
        }

        // PING/PONG
        if (cmd.Type == PadCommandType.PING)
        {
            // PING is answered before the permission check, so every device can keep the link
            // alive.
            await tablet.SendAsync(PadEvent.Pong(cmd.RequestId), ct);
            return;
        }

        // Verifica permissões
        if (!tablet.HasPermission(cmd.Type))
        {
            await tablet.SendAsync(PadEvent.Ack(cmd.RequestId, false, "Sem permissão para esta ação."), ct);
            return;
        }

        // The positive ack goes out before dispatch, so the read loop is not held up by the
        // engine. A later dispatch failure comes back as an Error with the same request id.
        await tablet.SendAsync(PadEvent.Ack(cmd.RequestId, true, null), ct);

        // Despacha o comando em background (fire-and-forget)
        _ = Task.Run(async () =>
        {
            try
            {
                // The dispatcher is resolved from the service provider when each command runs, not
                // taken through the constructor.
                await _services.GetRequiredService<PadCommandDispatcher>().DispatchAsync(cmd, tablet.DeviceId);
            }
            catch (Exception ex)
            {
                await tablet.SendAsync(PadEvent.Error(cmd.RequestId, ex.Message), ct).ConfigureAwait(false);
            }
        }, ct);
    }

    private async Task BroadcastLoopAsync(CancellationToken ct)
    {
        // Ends when Dispose cancels the token, which makes ReadAllAsync throw; the discarded task
        // then faults.
        await foreach (var evt in _broadcastChannel.Reader.ReadAllAsync(ct))
        {
            // With no tablets connected, the event has already been taken from the channel and is
            // simply dropped.
            if (_connections.IsEmpty)
                continue;

            // The event is serialized once, and the same bytes are sent to every tablet.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(evt, PadJson.Options);
            var segment = new ArraySegment<byte>(bytes);

            foreach (var (_, tablet) in _connections)
            {
                if (tablet.Socket.State == WebSocketState.Open)
                {
                    // Takes the same lock as ConnectedTablet.SendAsync, so a broadcast cannot
                    // overlap a direct reply on one socket.
                    await tablet.WriteLock.WaitAsync(ct);
                    try
                    {
                        await tablet.Socket.SendAsync(segment, WebSocketMessageType.Text, true, ct);
                    }
                    catch { }
                    finally { tablet.WriteLock.Release(); }
                }
            }
        }
    }

    /// <summary>
    /// In DropOldest mode a full channel makes room by discarding its oldest event, so this is
    /// non-blocking.
    /// </summary>
    public void EnqueueEvent(PadEvent evt) => _broadcastChannel.Writer.TryWrite(evt);

    public async Task BroadcastAsync(PadEvent evt, CancellationToken ct)
        => await _broadcastChannel.Writer.WriteAsync(evt, ct);

    /// <summary>
    /// Does nothing if the device has no current connection.
    /// </summary>
    public async Task SendToDeviceAsync(string deviceId, PadEvent evt, CancellationToken ct)
    {
        if (_connections.TryGetValue(deviceId, out var tablet))
            await tablet.SendAsync(evt, ct);
    }

    public void Dispose()
    {
        // Stops only the broadcast loop; connected sockets keep their own request cancellation.
        _cts.Cancel();
        _cts.Dispose();
    }

    private sealed class ConnectedTablet
    {
        public string DeviceId { get; }
        public string ProfileId { get; }
        public System.Net.WebSockets.WebSocket Socket { get; }
        public SemaphoreSlim WriteLock { get; } = new(1, 1);
        private readonly PadPermissions _permissions;

        public ConnectedTablet(string deviceId, string profileId, PadPermissions permissions, System.Net.WebSockets.WebSocket socket)
        {
            DeviceId = deviceId;
            ProfileId = profileId;
            _permissions = permissions;
            Socket = socket;
        }

        /// <summary>
        /// Command types not listed here are allowed for every authenticated tablet.
        /// </summary>
        public bool HasPermission(PadCommandType cmd) => cmd switch
        {
            PadCommandType.TRIGGER_BUTTON => _permissions.CanTrigger,
            PadCommandType.SET_CHANNEL_GAIN or
            PadCommandType.SET_CHANNEL_EQ or
            PadCommandType.SET_CHANNEL_VOLUME or
            PadCommandType.SET_CHANNEL_PAN or
            PadCommandType.SET_CHANNEL_MUTE or
            PadCommandType.SET_CHANNEL_ON => _permissions.CanMix,
            PadCommandType.LOAD_PLAYLIST => _permissions.CanEditPlaylist,
            PadCommandType.ENABLE_AUTOMATION or
            PadCommandType.DISABLE_AUTOMATION or
            PadCommandType.LOAD_PRESET => _permissions.IsOperator,
            _ => true
        };

        public async Task SendAsync(PadEvent evt, CancellationToken ct)
        {
            // The state is checked before the lock is taken, so a socket that closes while waiting
            // can still reach the send call.
            if (Socket.State != WebSocketState.Open)
                return;

            var json = JsonSerializer.SerializeToUtf8Bytes(evt, PadJson.Options);
            await WriteLock.WaitAsync(ct);
            try
            {
                await Socket.SendAsync(new ArraySegment<byte>(json), WebSocketMessageType.Text, true, ct);
            }
            finally { WriteLock.Release(); }
        }
    }
}
