using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows.Forms;
using remote_agent_session;
using Xunit;

namespace Agent.Tests;

/// <summary>
/// The technician's side of FileTransfers: records what the agent sends and, while Answers is
/// set, accepts the agent's offers, collects their chunks and confirms each end with file-done.
/// </summary>
internal sealed class Technician : IPeerChannel
{
    // One tray for all tests, made on a thread of its own: creating its controls installs the
    // WinForms context on the creating thread, which would stall a test's awaits. That thread then
    // runs the loop that shows its balloons.
    private static readonly Lazy<TrayUi> SharedTray = new(() =>
    {
        TrayUi? tray = null;
        using var made = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            tray = new TrayUi("pc-test", "Test", _ => { });
            _trayContext = SynchronizationContext.Current;
            made.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.Start();
        made.Wait();
        return tray!;
    });

    private static SynchronizationContext? _trayContext;

    private readonly BlockingCollection<JsonElement> _sent = new();

    public Technician() => Agent = new FileTransfers(this, Tray, CancellationToken.None);

    public static TrayUi Tray => SharedTray.Value;

    public FileTransfers Agent { get; }

    public bool Answers { get; set; } = true;

    public ConcurrentDictionary<uint, MemoryStream> Received { get; } = new();

    public static JsonElement Json(object message) => JsonSerializer.SerializeToElement(message);

    public static byte[] Frame(uint tid, byte[] payload)
    {
        var frame = new byte[8 + payload.Length];
        "RPF1"u8.CopyTo(frame);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(4), tid);
        payload.CopyTo(frame, 8);
        return frame;
    }

    /// <summary>The agent's next message, which must be of the given type.</summary>
    public JsonElement Next(string type)
    {
        Assert.True(_sent.TryTake(out var msg, TimeSpan.FromSeconds(10)), "no " + type);
        Assert.Equal(type, msg.GetProperty("type").GetString());
        return msg;
    }

    /// <summary>Whether a balloon with this text shows within 10 s; Mono shows each balloon as a form.</summary>
    public static bool ShowsBalloon(string text) => SpinWait.SpinUntil(() =>
    {
        var shown = false;
        _trayContext!.Send(_ => shown = Application.OpenForms.Cast<Form>().Any(f => f.Text == text), null);
        return shown;
    }, TimeSpan.FromSeconds(10));

    public bool SentMore(TimeSpan wait) => _sent.TryTake(out _, wait) || !Received.IsEmpty;

    public async Task SendJsonAsync(object message, CancellationToken ct)
    {
        var msg = Json(message);
        _sent.Add(msg);
        if (!Answers) return;
        var tid = msg.TryGetProperty("tid", out var t) ? t.GetUInt32() : 0;
        switch (msg.GetProperty("type").GetString())
        {
            case "file-offer":
                await Agent.HandleAsync("file-accept", Json(new { tid }));
                break;
            case "file-end":
                await Agent.HandleAsync("file-done", Json(new { tid }));
                break;
        }
    }

    public Task SendBinaryAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        var tid = BinaryPrimitives.ReadUInt32BigEndian(data.Span.Slice(4, 4));
        Received.GetOrAdd(tid, _ => new MemoryStream()).Write(data.Slice(8).ToArray(), 0, data.Length - 8);
        return Task.CompletedTask;
    }
}
