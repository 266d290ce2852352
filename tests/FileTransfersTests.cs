using System.IO.Compression;
using System.Text.Json;
using remote_agent_session;
using Xunit;
using static Agent.Tests.Technician;

namespace Agent.Tests;

public sealed class FileTransfersTests : IDisposable
{
    private readonly Technician _technician = new();
    /// <summary>
    /// A fresh folder per test instance, removed in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "agent-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task ListingGivesFoldersFirstTheRootAndErrorsUnderTheSameReqId()
    {
        File.WriteAllText(Path.Combine(_dir, "a.txt"), "abc");
        Directory.CreateDirectory(Path.Combine(_dir, "z-folder"));

        await _technician.Agent.HandleAsync("fs-list", Json(new { reqId = 7, path = _dir }));
        var list = _technician.Next("fs-list-result");
        Assert.Equal(7, list.GetProperty("reqId").GetInt32());
        var entries = list.GetProperty("entries").EnumerateArray().ToList();
        // Folders come before files whatever their names, so z-folder precedes a.txt.
        Assert.Equal(new[] { "z-folder", "a.txt" }, entries.Select(e => e.GetProperty("name").GetString()));
        Assert.True(entries[0].GetProperty("dir").GetBoolean());
        Assert.Equal(3, entries[1].GetProperty("size").GetInt64());

        // An empty path lists the root, which holds drives.
        await _technician.Agent.HandleAsync("fs-list", Json(new { reqId = 8, path = "" }));
        var root = _technician.Next("fs-list-result");
        Assert.Contains(root.GetProperty("entries").EnumerateArray(), e => e.GetProperty("kind").GetString() == "drive");

        await _technician.Agent.HandleAsync("fs-list", Json(new { reqId = 9, path = Path.Combine(_dir, "nema") }));
        var error = _technician.Next("fs-list-result");
        Assert.Equal(9, error.GetProperty("reqId").GetInt32());
        Assert.Equal("Folder ne postoji.", error.GetProperty("error").GetString());
    }

    [Fact]
    public async Task ReceivedFilesLandWholeUnderFreeNamesAndOverflowLeavesNoPart()
    {
        // The byte values cycle through 0 to 255, so a chunk written at the wrong offset changes
        // the result.
        var data = Enumerable.Range(0, 150_000).Select(i => (byte)i).ToArray();
        // The second offer of the same name into the same folder must land beside the first as
        // "izvod (1).pdf".
        foreach (var (tid, expected) in new[] { (1u, "izvod.pdf"), (2u, "izvod (1).pdf") })
        {
            await _technician.Agent.HandleAsync("file-offer", Json(new { tid, name = "izvod.pdf", size = data.Length, dest = _dir }));
            _technician.Next("file-accept");
            for (var at = 0; at < data.Length; at += FileTransfers.ChunkSize)
                await _technician.Agent.HandleChunkAsync(Frame(tid, data.Skip(at).Take(FileTransfers.ChunkSize).ToArray()));
            // Exactly one file-ack is expected for these chunks, counting all 150,000 bytes.
            // Another ack would make the Next for file-done fail.
            Assert.Equal(data.Length, _technician.Next("file-ack").GetProperty("received").GetInt64());
            await _technician.Agent.HandleAsync("file-end", Json(new { tid }));
            var final = _technician.Next("file-done").GetProperty("finalPath").GetString()!;
            Assert.Equal(Path.Combine(_dir, expected), final);
            Assert.Equal(data, File.ReadAllBytes(final));
        }

        await _technician.Agent.HandleAsync("file-offer", Json(new { tid = 3, name = "mali.txt", size = 10, dest = _dir }));
        _technician.Next("file-accept");
        // 11 bytes against a declared size of 10 must end the transfer with file-error and leave
        // no .part file behind.
        await _technician.Agent.HandleChunkAsync(Frame(3, new byte[11]));
        Assert.Equal(3u, _technician.Next("file-error").GetProperty("tid").GetUInt32());
        Assert.Empty(Directory.GetFiles(_dir, "*.part"));
    }

    [Fact]
    public async Task DownloadsSendFilesAndFoldersAsZipAndMissingPathsFail()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "Docs", "sub")).Parent!.FullName;
        var file = Path.Combine(folder, "sub", "a.txt");
        File.WriteAllText(file, "sadržaj");

        await _technician.Agent.HandleAsync("file-get", Json(new { tid = 5, path = file }));
        Assert.Equal("a.txt", _technician.Next("file-offer").GetProperty("name").GetString());
        // Technician accepts the offer and confirms the end itself, so only the offer and the
        // file-end reach Next.
        _technician.Next("file-end");
        Assert.Equal(File.ReadAllBytes(file), _technician.Received[5].ToArray());

        await _technician.Agent.HandleAsync("file-get", Json(new { tid = 6, path = folder }));
        Assert.Equal("Docs.zip", _technician.Next("file-offer").GetProperty("name").GetString());
        _technician.Next("file-end");
        using (var zip = new ZipArchive(new MemoryStream(_technician.Received[6].ToArray())))
            Assert.Equal("Docs/sub/a.txt", Assert.Single(zip.Entries).FullName);

        await _technician.Agent.HandleAsync("file-get", Json(new { tid = 7, path = Path.Combine(_dir, "nema") }));
        Assert.Equal(7u, _technician.Next("file-error").GetProperty("tid").GetUInt32());
    }

    [Fact]
    public async Task UserSendOffersAsAgentAndCancelOrRejectionEndsIt()
    {
        var file = Path.Combine(_dir, "racun.txt");
        File.WriteAllText(file, "racun");
        // With Answers off, offers stay unaccepted, and the test sends the cancel and the
        // rejection itself.
        _technician.Answers = false;

        _technician.Agent.SendFromUser(file);
        var offer = _technician.Next("file-offer");
        Assert.True(offer.GetProperty("fromAgent").GetBoolean());
        var tid = offer.GetProperty("tid").GetUInt32();
        // Tids the agent picks for a user's send are at least 0x8000_0000.
        Assert.True(tid >= 0x8000_0000u);

        await _technician.Agent.HandleAsync("file-cancel", Json(new { tid }));
        // An accept after the cancel finds no transfer, so nothing more is sent.
        await _technician.Agent.HandleAsync("file-accept", Json(new { tid }));
        // Fails if any message or chunk arrives within 500 ms.
        Assert.False(_technician.SentMore(TimeSpan.FromMilliseconds(500)));

        // A rejection ends it too, and the user is shown the technician's reason.
        _technician.Agent.SendFromUser(file);
        var rejected = _technician.Next("file-offer").GetProperty("tid").GetUInt32();
        await _technician.Agent.HandleAsync("file-error", Json(new { tid = rejected, error = "Nema mesta." }));
        // The balloon text is the file name, a colon, then the technician's reason.
        Assert.True(ShowsBalloon("racun.txt: Nema mesta."));
    }

    [Fact]
    public async Task AbortAllRemovesPartialIncomingFiles()
    {
        await _technician.Agent.HandleAsync("file-offer", Json(new { tid = 4, name = "veliki.bin", size = 100, dest = _dir }));
        _technician.Next("file-accept");
        await _technician.Agent.HandleChunkAsync(Frame(4, new byte[10]));
        Assert.Single(Directory.GetFiles(_dir, "*.part"));

        // AbortAll removes the .part files before it returns.
        _technician.Agent.AbortAll();
        Assert.Empty(Directory.GetFiles(_dir, "*.part"));
    }
}
