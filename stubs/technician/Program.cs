// Stand-in for the support server and the technician's console, which are not part of this
// project: it accepts one agent at a time and speaks only the file messages, so the agent's jobs
// can be run from its prompt. It runs on the SDK's .NET, whose HttpListener accepts WebSockets.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
var downloads = Path.GetFullPath(args.Length > 1 ? args[1] : "downloads");
Directory.CreateDirectory(downloads);
var listener = new HttpListener();
listener.Prefixes.Add($"http://localhost:{port}/agent/");
listener.Start();
Console.WriteLine($"Čekam agenta na ws://localhost:{port}/agent/ (komande: ls [putanja], put <fajl> [folder], get <putanja>, cancel <tid>)");

WebSocket? agent = null;
var sendLock = new SemaphoreSlim(1, 1);
var offered = new ConcurrentDictionary<uint, string>();                        // put: tid → local file
var receiving = new ConcurrentDictionary<uint, (FileStream File, long Received)>(); // agent's offers
var nextTid = 0;
var nextReq = 0;

_ = Task.Run(ReadCommandsAsync);
while (true)
{
    var context = await listener.GetContextAsync();
    if (!context.Request.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        context.Response.Close();
        continue;
    }
    agent = (await context.AcceptWebSocketAsync(null)).WebSocket;
    // The next agent is accepted only when this one is gone.
    try { await ReceiveAsync(agent); } catch (WebSocketException) { }
    foreach (var tid in receiving.Keys) Drop(tid);
    Console.WriteLine("Agent je prekinuo vezu.");
}

async Task ReceiveAsync(WebSocket ws)
{
    var buffer = new byte[128 * 1024];
    using var message = new MemoryStream();
    while (true)
    {
        message.SetLength(0);
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer, CancellationToken.None);
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        if (result.MessageType == WebSocketMessageType.Close) return;
        if (result.MessageType == WebSocketMessageType.Binary) await OnChunkAsync(message.ToArray());
        else await OnMessageAsync(JsonDocument.Parse(message.ToArray()).RootElement);
    }
}

async Task OnChunkAsync(byte[] frame)
{
    // "RPF1", the tid as 4 bytes big-endian, then the payload.
    if (frame.Length < 8 || Encoding.ASCII.GetString(frame, 0, 4) != "RPF1") return;
    var tid = BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(4));
    if (!receiving.TryGetValue(tid, out var r)) return;
    var received = r.Received + frame.Length - 8;
    // Under the file's lock, since "cancel" may drop the download from the console meanwhile; the
    // count is stored there too, so a dropped download is not put back.
    lock (r.File)
    {
        if (!receiving.ContainsKey(tid)) return;
        r.File.Write(frame, 8, frame.Length - 8);
        receiving[tid] = (r.File, received);
    }
    await SendAsync(new { type = "file-ack", tid, received });
}

async Task OnMessageAsync(JsonElement msg)
{
    var tid = msg.TryGetProperty("tid", out var t) ? t.GetUInt32() : 0;
    switch (Str(msg, "type"))
    {
        case "hello":
            Console.WriteLine($"Agent: id {Str(msg, "id")}, ime {Str(msg, "name")}");
            break;
        case "fs-list-result":
            if (msg.TryGetProperty("error", out var error)) { Console.WriteLine($"[{msg.GetProperty("reqId")}] greška: {error}"); break; }
            Console.WriteLine($"[{msg.GetProperty("reqId")}] {Str(msg, "path")}");
            foreach (var e in msg.GetProperty("entries").EnumerateArray())
            {
                var size = e.TryGetProperty("size", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt64().ToString() : "";
                Console.WriteLine($"  {(e.GetProperty("dir").GetBoolean() ? "<DIR>" : "     ")} {size,12} {Str(e, "name")}  {Str(e, "path")}");
            }
            break;
        case "file-offer":
        {
            // Every offer is taken: answers of "get" and the agent user's "Pošalji fajl".
            var path = Path.Combine(downloads, Path.GetFileName(Str(msg, "name") ?? "fajl"));
            receiving[tid] = (File.Create(path), 0);
            Console.WriteLine($"Prima se {tid}: {Str(msg, "name")} ({msg.GetProperty("size")} B){(msg.TryGetProperty("fromAgent", out var f) && f.GetBoolean() ? " od korisnika" : "")}");
            await SendAsync(new { type = "file-accept", tid });
            break;
        }
        case "file-end" when receiving.TryRemove(tid, out var r):
            var name = r.File.Name;
            await r.File.DisposeAsync();
            await SendAsync(new { type = "file-done", tid });
            Console.WriteLine($"Primljeno {tid}: {name} ({r.Received} B)");
            break;
        case "file-accept" when offered.TryRemove(tid, out var local):
            _ = Task.Run(() => SendFileAsync(tid, local));
            break;
        case "file-done":
            Console.WriteLine($"Poslato {tid}: {Str(msg, "finalPath")}");
            break;
        case "file-error":
            Drop(tid);
            offered.TryRemove(tid, out _);
            Console.WriteLine($"Greška {tid}: {Str(msg, "error")}");
            break;
    }
}

async Task SendFileAsync(uint tid, string local)
{
    using var file = File.OpenRead(local);
    var frame = new byte[8 + 64 * 1024];
    Encoding.ASCII.GetBytes("RPF1").CopyTo(frame, 0);
    BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(4), tid);
    long sent = 0;
    int read;
    while ((read = await file.ReadAsync(frame.AsMemory(8))) > 0)
    {
        await SendRawAsync(frame.AsMemory(0, 8 + read), WebSocketMessageType.Binary);
        sent += read;
    }
    await SendAsync(new { type = "file-end", tid, size = sent });
}

async Task ReadCommandsAsync()
{
    while (Console.ReadLine() is { } line)
    {
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) continue;
        var rest = parts.Length > 1 ? parts[1] : "";
        try
        {
            switch (parts[0])
            {
                case "ls":
                    await SendAsync(new { type = "fs-list", reqId = Interlocked.Increment(ref nextReq), path = rest });
                    break;
                case "put":
                {
                    var put = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    var tid = (uint)Interlocked.Increment(ref nextTid);
                    offered[tid] = put[0];
                    await SendAsync(new { type = "file-offer", tid, name = Path.GetFileName(put[0]), size = new FileInfo(put[0]).Length, dest = put.Length > 1 ? put[1] : null });
                    Console.WriteLine($"Ponuđeno {tid}: {put[0]}");
                    break;
                }
                case "get":
                {
                    var tid = (uint)Interlocked.Increment(ref nextTid);
                    await SendAsync(new { type = "file-get", tid, path = rest });
                    Console.WriteLine($"Traženo {tid}: {rest}");
                    break;
                }
                case "cancel":
                {
                    var tid = uint.Parse(rest);
                    await SendAsync(new { type = "file-cancel", tid });
                    Drop(tid);
                    break;
                }
                default:
                    Console.WriteLine("Komande: ls [putanja], put <fajl> [folder], get <putanja>, cancel <tid>");
                    break;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Greška: " + e.Message);
        }
    }
}

// An unfinished download is deleted rather than left looking complete.
void Drop(uint tid)
{
    if (!receiving.TryGetValue(tid, out var r)) return;
    lock (r.File)
    {
        if (!receiving.TryRemove(tid, out _)) return;
        r.File.Dispose();
    }
    File.Delete(r.File.Name);
}

Task SendAsync(object message) => SendRawAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text);

async Task SendRawAsync(ReadOnlyMemory<byte> data, WebSocketMessageType kind)
{
    if (agent is not { State: WebSocketState.Open }) throw new InvalidOperationException("Agent nije povezan.");
    await sendLock.WaitAsync();
    try { await agent.SendAsync(data, kind, true, CancellationToken.None); }
    finally { sendLock.Release(); }
}

static string? Str(JsonElement el, string prop) =>
    el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
