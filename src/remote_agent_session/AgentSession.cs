using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace remote_agent_session;

/// <summary>
/// The connection to the support server: introduces the agent, hands file messages to a
/// FileTransfers made for each connection, and connects again whenever the connection ends.
/// </summary>
public sealed class AgentSession : IPeerChannel
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private readonly Uri _server;
    private readonly string _id;
    private readonly string _name;
    private readonly TrayUi _tray;
    private readonly CancellationTokenSource _stop = new();
    // FileTransfers sends from several tasks at once, and a WebSocket allows one send at a time.
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private ClientWebSocket? _socket;
    // Set only while a connection is up, so "Pošalji fajl" knows whether it can send.
    private volatile FileTransfers? _transfers;

    public AgentSession(Uri server, string id, string name, TrayUi tray)
    {
        _server = server;
        _id = id;
        _name = name;
        _tray = tray;
    }

    public async Task RunAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await ConnectOnceAsync();
            }
            catch (Exception)
            {
                // Whatever ended the connection (refused, dropped, a garbled message), the agent
                // stays up and connects again below.
            }
            try { await Task.Delay(RetryDelay, _stop.Token); } catch (OperationCanceledException) { }
        }
    }

    public void Stop() => _stop.Cancel();

    public void SendFromUser(string path)
    {
        var transfers = _transfers;
        if (transfers is null) _tray.NotifyFile("Slanje nije uspelo", "Nema veze sa serverom.", null);
        else transfers.SendFromUser(path);
    }

    private async Task ConnectOnceAsync()
    {
        using var socket = new ClientWebSocket();
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        await socket.ConnectAsync(_server, connection.Token);
        _socket = socket;
        var transfers = new FileTransfers(this, _tray, connection.Token);
        try
        {
            await SendJsonAsync(new { type = "hello", id = _id, name = _name }, connection.Token);
            _transfers = transfers;
            await ReceiveLoopAsync(socket, transfers, connection.Token);
        }
        finally
        {
            _transfers = null;
            // Aborted before the token is cancelled, so senders see the session's end as their reason.
            transfers.AbortAll();
            connection.Cancel();
        }
    }

    private static async Task ReceiveLoopAsync(ClientWebSocket socket, FileTransfers transfers, CancellationToken ct)
    {
        var buffer = new byte[8 + FileTransfers.ChunkSize];
        using var message = new MemoryStream();
        while (true)
        {
            // A message may arrive in several frames; it is handled once whole.
            message.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            var data = new ReadOnlyMemory<byte>(message.GetBuffer(), 0, (int)message.Length);
            switch (result.MessageType)
            {
                case WebSocketMessageType.Close:
                    return;
                case WebSocketMessageType.Binary:
                    await transfers.HandleChunkAsync(data);
                    break;
                default:
                    using (var doc = JsonDocument.Parse(data))
                    {
                        var type = doc.RootElement.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String
                            ? t.GetString()
                            : null;
                        if (FileTransfers.IsFileMessage(type)) await transfers.HandleAsync(type, doc.RootElement);
                    }
                    break;
            }
        }
    }

    public Task SendJsonAsync(object message, CancellationToken ct) =>
        SendAsync(new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(message)), WebSocketMessageType.Text, ct);

    public Task SendBinaryAsync(ReadOnlyMemory<byte> data, CancellationToken ct) =>
        // FileTransfers sends slices of its own arrays, so the array is reached without a copy.
        SendAsync(MemoryMarshal.TryGetArray(data, out var segment) ? segment : new ArraySegment<byte>(data.ToArray()),
            WebSocketMessageType.Binary, ct);

    private async Task SendAsync(ArraySegment<byte> data, WebSocketMessageType kind, CancellationToken ct)
    {
        await _sendLock.WaitAsync(ct);
        try
        {
            // The token only bounds the wait: cancelling a WebSocket send aborts the whole
            // connection, and one transfer's cancel must not end the others.
            await _socket!.SendAsync(data, kind, true, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }
    }
}
