using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using remote_agent_session;
using Xunit;

namespace Agent.Tests;

public sealed class AgentSessionTests
{
    [Fact]
    public async Task IntroducesItselfHandsOnFileMessagesAndConnectsAgain()
    {
        // Port 0 lets the OS pick a free port, and the session's URI is built from it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The shared tray is used because a tray created on the test thread would install the
        // WinForms context there and stall the awaits.
        var session = new AgentSession(new Uri($"ws://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/agent/"), "pc-test", "Test", Technician.Tray);
        var run = Task.Run(session.RunAsync);
        try
        {
            using (var server = await Server.AcceptAsync(listener))
            {
                var hello = await server.ReceiveAsync();
                Assert.Equal("hello", hello.GetProperty("type").GetString());
                Assert.Equal("pc-test", hello.GetProperty("id").GetString());
                Assert.Equal("Test", hello.GetProperty("name").GetString());

                // A path that doesn't exist still gets an fs-list-result under the same reqId.
                // This shows the message reached FileTransfers.
                await server.SendAsync("{\"type\":\"fs-list\",\"reqId\":3,\"path\":\"/nema\"}");
                var result = await server.ReceiveAsync();
                Assert.Equal(3, result.GetProperty("reqId").GetInt32());
            }
            // The connection is gone; the session comes back and introduces itself again.
            using var again = await Server.AcceptAsync(listener);
            Assert.Equal("hello", (await again.ReceiveAsync()).GetProperty("type").GetString());
        }
        finally
        {
            session.Stop();
            // Stop cancels the retry delay and the open connection, so run completes.
            await run;
            listener.Stop();
        }
    }

    /// <summary>The server's end of one WebSocket connection: the handshake and unfragmented text frames.</summary>
    private sealed class Server : IDisposable
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;

        private Server(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
        }

        public static async Task<Server> AcceptAsync(TcpListener listener)
        {
            // The 15 s bound on the accept is longer than the session's 5 s retry delay, so the
            // reconnect is caught.
            var server = new Server(await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(15)));
            // The client sends nothing after its request until it is answered, so the reader can't
            // take frame bytes with it.
            var reader = new StreamReader(server._stream, Encoding.ASCII);
            string? line, key = null;
            while ((line = await reader.ReadLineAsync()) is { Length: > 0 })
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)) key = line.Substring(18).Trim();
            using var sha1 = SHA1.Create();
            // Sec-WebSocket-Accept is the Base64 SHA-1 of the key joined with the fixed GUID from
            // the WebSocket standard; ClientWebSocket refuses the handshake otherwise.
            var accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var answer = Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
            await server._stream.WriteAsync(answer, 0, answer.Length);
            return server;
        }

        public async Task SendAsync(string json)
        {
            var payload = Encoding.UTF8.GetBytes(json);
            // 0x81 marks a final text frame. Server frames go unmasked, and a one-byte length
            // holds payloads of up to 125 bytes only.
            var frame = new byte[] { 0x81, (byte)payload.Length }.Concat(payload).ToArray();
            await _stream.WriteAsync(frame, 0, frame.Length);
        }

        public async Task<JsonElement> ReceiveAsync()
        {
            var head = await ReadAsync(2);
            // The top bit is the mask flag; the low 7 bits are the length.
            var length = head[1] & 0x7f;
            // 126 means the real length follows in 2 big-endian bytes.
            if (length == 126)
            {
                var extended = await ReadAsync(2);
                length = extended[0] << 8 | extended[1];
            }
            // Client frames are masked.
            var mask = await ReadAsync(4);
            var payload = await ReadAsync(length);
            for (var i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
            return JsonDocument.Parse(payload).RootElement;
        }

        private async Task<byte[]> ReadAsync(int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                // Each read is bounded, so a message that never comes fails the test instead of
                // hanging it.
                var n = await _stream.ReadAsync(buffer, read, count - read).WaitAsync(TimeSpan.FromSeconds(15));
                if (n == 0) throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }

        public void Dispose() => _client.Close();
    }
}
