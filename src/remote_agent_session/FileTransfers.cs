/*
 * Moves files in both directions over a peer channel and answers folder-listing requests.
 * HandleAsync dispatches JSON control messages. For an incoming file, an offer opens a .part file,
 * HandleChunkAsync appends binary frames and sends cumulative acks, and file-end renames the file
 * into place. For an outgoing file, SendFileAsync offers it, waits for accept, streams chunks
 * inside the ack window, then waits for file-done or file-error. The message handler, background
 * send tasks and AbortAll all share the tid-keyed _incoming and _outgoing dictionaries
 * concurrently.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Text.Json;

namespace remote_agent_session;

/// <summary>
/// File transfers and the remote file browser.
///
/// Sending uses a 4 MB sliding window with cumulative acks: the sender continues without
/// waiting for an ack per 64 KB chunk and only waits once it is a full window ahead of the
/// last ack. Binary frames are RPF1-tagged; control messages are JSON.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class FileTransfers
{
    /// <summary>
    /// Payload bytes per binary frame. Each frame adds an 8-byte header (4 magic bytes plus a
    /// big-endian tid), so a full frame is 65,544 bytes.
    /// </summary>
    public const int ChunkSize = 64 * 1024;

    /// <summary>
    /// The largest gap allowed between bytes sent and bytes acked, equal to 64 full chunks.
    /// </summary>
    private const long Window = 4L * 1024 * 1024;
    /// <summary>
    /// The receiver acks after each 256 KB, which is every fourth full chunk, and once more when
    /// the last byte arrives.
    /// </summary>
    private const long AckEvery = 256L * 1024;
    private const int MaxListEntries = 5000;
    // The reason a cancel without an error text leaves, which tells it apart from a file-error.
    private const string Cancelled = "otkazano";

    private static readonly byte[] Magic = "RPF1"u8.ToArray();

    private readonly IPeerChannel _peer;
    private readonly TrayUi _tray;
    private readonly CancellationToken _connection;
    private readonly ConcurrentDictionary<uint, Incoming> _incoming = new();
    private readonly ConcurrentDictionary<uint, Outgoing> _outgoing = new();
    /// <summary>
    /// Static, so agent-side tids keep increasing across every FileTransfers instance in the
    /// process.
    /// </summary>
    private static int _agentTid;

    public FileTransfers(IPeerChannel peer, TrayUi tray, CancellationToken connection)
    {
        _peer = peer;
        _tray = tray;
        _connection = connection;
    }

    public static bool IsFileMessage(string? type) =>
        type is not null && (type.StartsWith("file-", StringComparison.Ordinal) || type == "fs-list");

    public async Task HandleAsync(string? type, JsonElement msg)
    {
        // A tid that is missing or not a valid uint becomes 0.
        var tid = msg.TryGetProperty("tid", out var tidEl) && tidEl.TryGetUInt32(out var t) ? t : 0u;
        switch (type)
        {
            case "fs-list":
            {
                var reqId = msg.TryGetProperty("reqId", out var rid) && rid.TryGetInt32(out var r) ? r : 0;
                var path = Str(msg, "path");
                // Listing runs in the background so a slow drive does not hold up the handling of
                // later messages.
                _ = Task.Run(() => SendListingAsync(reqId, path));
                break;
            }
            case "file-offer":
                // A missing name falls back to a default. A missing or non-numeric size becomes 0
                // through Long.
                await AcceptOfferAsync(tid, Str(msg, "name") ?? "fajl", Long(msg, "size"), Str(msg, "dest"));
                break;
            case "file-end":
                await FinishIncomingAsync(tid);
                break;
            case "file-get":
            {
                var getPath = Str(msg, "path") ?? "";
                // The send is not awaited here; it waits for file-accept and file-ack, which also
                // arrive through HandleAsync.
                _ = Task.Run(() => SendRequestedAsync(tid, getPath));
                break;
            }
            case "file-accept":
                if (_outgoing.TryGetValue(tid, out var acceptedOut)) acceptedOut.Accepted.TrySetResult();
                break;
            case "file-ack":
                if (_outgoing.TryGetValue(tid, out var ackOut))
                {
                    // Taking the maximum keeps Acked from moving backwards if an older ack arrives
                    // late. Release then wakes the sender's window wait.
                    Interlocked.Exchange(ref ackOut.Acked, Math.Max(Interlocked.Read(ref ackOut.Acked), Long(msg, "received")));
                    ackOut.AckSignal.Release();
                }
                break;
            case "file-done":
                // A null result tells SendFileAsync the receiver completed the file successfully.
                if (_outgoing.TryGetValue(tid, out var doneOut)) doneOut.Finished.TrySetResult(null);
                break;
            case "file-error":
            case "file-cancel":
            {
                // Error and cancel share one path. A tid may match an outgoing entry, an incoming
                // entry, or both, and each is cleaned up.
                var error = Str(msg, "error") ?? Cancelled;
                if (_outgoing.TryGetValue(tid, out var o))
                {
                    // The reason is set before cancelling, so SendFileAsync's cancel handler finds
                    // Finished already completed.
                    o.Finished.TrySetResult(error);
                    o.Cts.Cancel();
                }
                // TryRemove lets only one caller discard a given incoming transfer.
                if (_incoming.TryRemove(tid, out var incError)) DiscardIncoming(incError);
                break;
            }
        }
    }

    private async Task AcceptOfferAsync(uint tid, string name, long size, string? dest)
    {
        try
        {
            // A destination that is missing or does not exist falls back to the desktop.
            var dir = !string.IsNullOrWhiteSpace(dest) && Directory.Exists(dest) ? dest! : DesktopPath();
            // FreeSpace returns long.MaxValue when it can't read the drive, so an unknown free
            // space lets the offer through.
            if (size > FreeSpace(dir)) throw new IOException("Nema dovoljno mesta na disku.");

            var finalPath = UniquePath(Path.Combine(dir, SafeFileName(name)));
            // The .part name is made unique as well. CreateNew still throws if the file appears in
            // between, and that is reported back as a file-error.
            var partPath = UniquePath(finalPath + ".part");
            var stream = new FileStream(partPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                ChunkSize, useAsync: true);
            // Registered before file-accept is sent, so chunks that follow the accept find their
            // entry.
            _incoming[tid] = new Incoming(tid, finalPath, partPath, size, stream);
            await _peer.SendJsonAsync(new { type = "file-accept", tid, finalPath }, _connection);
        }
        catch (Exception e)
        {
            await _peer.SendJsonAsync(new { type = "file-error", tid, error = Friendly(e) }, _connection);
        }
    }

    public async Task HandleChunkAsync(ReadOnlyMemory<byte> data)
    {
        // Frames shorter than the header, frames with wrong magic, and frames for unknown or
        // already-failed tids are dropped without a reply.
        if (data.Length < 8 || !data.Span[..4].SequenceEqual(Magic)) return;
        var tid = BinaryPrimitives.ReadUInt32BigEndian(data.Span[4..8]);
        if (!_incoming.TryGetValue(tid, out var inc)) return;

        var payload = data[8..];
        // Example: with Size 100,000 and 65,536 bytes already received, another 65,536-byte
        // payload reaches 131,072, which exceeds the size and fails the transfer.
        if (inc.Received + payload.Length > inc.Size)
        {
            await FailIncomingAsync(inc, "Stiglo je više podataka nego što je najavljeno.");
            return;
        }
        try
        {
            await inc.Stream.WriteAsync(payload, _connection);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            await FailIncomingAsync(inc, Friendly(e));
            return;
        }
        inc.Received += payload.Length;

        // Ack every AckEvery bytes and at the end, without blocking each chunk.
        if (inc.Received - inc.LastAck >= AckEvery || inc.Received == inc.Size)
        {
            // Example: after four 64 KB chunks, Received is 262,144 and LastAck is 0, so an ack
            // goes out. For a 100,000-byte file, the second chunk hits Received == Size and acks.
            inc.LastAck = inc.Received;
            await _peer.SendJsonAsync(new { type = "file-ack", tid, received = inc.Received }, _connection);
        }
    }

    private async Task FinishIncomingAsync(uint tid)
    {
        // Once removed, a repeated file-end, or one that arrives after a failure, does nothing.
        if (!_incoming.TryRemove(tid, out var inc)) return;
        try
        {
            // The stream is closed before the size check, so both the rename and the discard path
            // work on a closed file.
            await inc.Stream.FlushAsync(_connection);
            await inc.Stream.DisposeAsync();
            if (inc.Received != inc.Size)
                throw new IOException($"Fajl nije stigao ceo ({inc.Received} od {inc.Size} bajtova).");

            // The final name is checked again because another file may have taken it during the
            // transfer.
            var final = UniquePath(inc.FinalPath);
            File.Move(inc.PartPath, final);
            await _peer.SendJsonAsync(new { type = "file-done", tid, finalPath = final }, _connection);
            _tray.NotifyFile("Tehničar je poslao fajl", Path.GetFileName(final) + " → " + Path.GetDirectoryName(final), final);
        }
        catch (Exception e)
        {
            // DiscardIncoming disposes the already-closed stream, swallowing any error, and
            // deletes the .part file.
            DiscardIncoming(inc);
            await _peer.SendJsonAsync(new { type = "file-error", tid, error = Friendly(e) }, _connection);
        }
    }

    private async Task FailIncomingAsync(Incoming inc, string error)
    {
        // If another path already removed this transfer, it has already replied, so no second
        // file-error is sent.
        if (!_incoming.TryRemove(inc.Id, out _)) return;
        DiscardIncoming(inc);
        await _peer.SendJsonAsync(new { type = "file-error", tid = inc.Id, error }, _connection);
    }

    private static void DiscardIncoming(Incoming inc)
    {
        try { inc.Stream.Dispose(); } catch { }
        try { File.Delete(inc.PartPath); } catch { }
    }

    private async Task SendRequestedAsync(uint tid, string path)
    {
        string? tempZip = null;
        try
        {
            string sendPath, name;
            if (Directory.Exists(path))
            {
                // Trimming turns a drive root such as "C:\" into "C". An empty label becomes
                // "disk".
                var label = new DirectoryInfo(path).Name.TrimEnd(':', '\\');
                name = (string.IsNullOrEmpty(label) ? "disk" : label) + ".zip";
                // The tid plus a fresh Guid keeps concurrent downloads of the same folder from
                // sharing a temp file.
                tempZip = Path.Combine(Path.GetTempPath(), $"remote_podrska_{tid}_{Guid.NewGuid():N}.zip");
                ZipFolder(path, tempZip, _connection);
                sendPath = tempZip;
            }
            else if (File.Exists(path))
            {
                sendPath = path;
                name = Path.GetFileName(path);
            }
            else
            {
                throw new FileNotFoundException("Fajl ili folder ne postoji.");
            }
            _tray.NotifyFile("Tehničar preuzima fajl", name, null);
            await SendFileAsync(tid, sendPath, name, fromAgent: false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation is not reported, because either the connection is gone or the peer
            // asked for it.
            await TrySendAsync(new { type = "file-error", tid, error = Friendly(e) });
        }
        finally
        {
            // The temp zip is deleted whether the send succeeded, failed or was cancelled.
            if (tempZip is not null) try { File.Delete(tempZip); } catch { }
        }
    }

    /// <summary>Agent-side send ("Pošalji fajl") — uses tids with the top bit set so they
    /// never collide with the technician's tids.</summary>
    public void SendFromUser(string path)
    {
        // Example: the first call increments the counter to 1 and gives tid 0x8000_0001.
        var tid = unchecked(0x8000_0000u | (uint)Interlocked.Increment(ref _agentTid));
        _ = Task.Run(async () =>
        {
            try
            {
                await SendFileAsync(tid, path, Path.GetFileName(path), fromAgent: true);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _tray.NotifyFile("Slanje nije uspelo", Friendly(e), null);
            }
        });
    }

    private async Task SendFileAsync(uint tid, string path, string name, bool fromAgent)
    {
        var outgoing = new Outgoing();
        // Registered before the offer goes out, so the accept and acks that answer it can find
        // this entry.
        _outgoing[tid] = outgoing;
        // The send stops when either the connection ends or this transfer's own Cts is cancelled
        // by file-error, file-cancel or AbortAll.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_connection, outgoing.Cts.Token);
        var ct = linked.Token;
        try
        {
            // Sharing ReadWrite and Delete lets files that other programs hold open still be read.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                ChunkSize, useAsync: true);
            var size = fs.Length;
            await _peer.SendJsonAsync(new { type = "file-offer", tid, name, size, fromAgent }, ct);
            // No accept within 60 s throws TimeoutException, which is not an
            // OperationCanceledException, so the general catch reports it.
            await outgoing.Accepted.Task.WaitAsync(TimeSpan.FromSeconds(60), ct);

            var buf = new byte[8 + ChunkSize];
            // The header is written once. Each iteration only overwrites the payload area after
            // byte 8.
            Magic.CopyTo(buf, 0);
            BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(4), tid);
            long sent = 0;
            while (sent < size)
            {
                // Example: with Acked at 0, the 65th chunk is still sent because 4,194,304 is not
                // greater than Window. At 4,259,840 the sender waits. Each release triggers a
                // recheck.
                while (sent - Interlocked.Read(ref outgoing.Acked) > Window)
                {
                    if (!await outgoing.AckSignal.WaitAsync(TimeSpan.FromSeconds(60), ct))
                        throw new TimeoutException("Druga strana ne potvrđuje prijem.");
                }
                // Only the last chunk is short. For a 100,000-byte file that is 34,464 bytes.
                var want = (int)Math.Min(ChunkSize, size - sent);
                var read = await fs.ReadAsync(buf.AsMemory(8, want), ct);
                // Reading 0 bytes before reaching the size measured at open means the file got
                // shorter.
                if (read == 0) throw new IOException("Fajl se skratio tokom slanja.");
                await _peer.SendBinaryAsync(buf.AsMemory(0, 8 + read), ct);
                sent += read;
            }
            await _peer.SendJsonAsync(new { type = "file-end", tid, size = sent }, ct);
            // The receiver has five minutes to flush and rename. A non-null result is its error
            // text, raised as IOException.
            var error = await outgoing.Finished.Task.WaitAsync(TimeSpan.FromMinutes(5), ct);
            if (error is not null) throw new IOException(error);
            if (fromAgent) _tray.NotifyFile("Fajl je poslat tehničaru", name, null);
        }
        catch (OperationCanceledException) when (outgoing.Cts.IsCancellationRequested && !_connection.IsCancellationRequested)
        {
            // A file-error cancels as well; only a cancel leaves Cancelled as the reason.
            var reason = await outgoing.Finished.Task;
            if (fromAgent && reason == Cancelled) _tray.NotifyFile("Slanje je otkazano", name, null);
            else if (fromAgent) _tray.NotifyFile("Slanje nije uspelo", name + ": " + reason, null);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // TrySendAsync ignores send failures, because the error may come from the connection
            // itself.
            await TrySendAsync(new { type = "file-error", tid, error = Friendly(e) });
            if (fromAgent) _tray.NotifyFile("Slanje nije uspelo", name + ": " + Friendly(e), null);
        }
        finally
        {
            // Removing the entry in every outcome makes late acks and replies for this tid find
            // nothing.
            _outgoing.TryRemove(tid, out _);
        }
    }

    private async Task TrySendAsync(object msg)
    {
        try { await _peer.SendJsonAsync(msg, _connection); } catch { }
    }

    /// <summary>Zips a folder, skipping locked/unreadable files and staying interruptible.
    /// Reparse points are not followed, so junctions cannot loop or escape the folder.</summary>
    private static void ZipFolder(string folder, string zipPath, CancellationToken ct)
    {
        // Each entry starts with the folder's own name, so the archive extracts into a single
        // folder.
        var rootLabel = new DirectoryInfo(folder).Name.TrimEnd(':', '\\');
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var file in Directory.EnumerateFiles(folder, "*", opts))
        {
            // Cancellation is checked between files only, so a single large file's copy is not
            // interrupted midway.
            ct.ThrowIfCancellationRequested();
            // Example: folder "D:\Data" and file "D:\Data\sub\a.txt" give the entry
            // "Data/sub/a.txt". Zip entries use forward slashes.
            var entryName = Path.Join(rootLabel, Path.GetRelativePath(folder, file)).Replace('\\', '/');
            try
            {
                using var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var entry = zip.CreateEntry(entryName, CompressionLevel.Fastest);
                // The entry keeps the source file's local modification time.
                entry.LastWriteTime = File.GetLastWriteTime(file);
                using var dst = entry.Open();
                src.CopyTo(dst);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Skip locked or unreadable files rather than failing the whole download.
            }
        }
    }

    private async Task SendListingAsync(int reqId, string? path)
    {
        object msg;
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                // Computer root: quick access plus all ready drives.
                msg = new { type = "fs-list-result", reqId, path = "", parent = (string?)null, entries = RootEntries() };
            }
            else
            {
                var dir = new DirectoryInfo(path);
                if (!dir.Exists) throw new DirectoryNotFoundException("Folder ne postoji.");
                // Entries with the System attribute, and ones the process cannot access, are left
                // out of the listing.
                var opts = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System };
                // Take runs before sorting, so a larger folder keeps the first 5000 entries in
                // enumeration order, which are then shown with folders first and sorted by name.
                var entries = dir.EnumerateFileSystemInfos("*", opts)
                    .Take(MaxListEntries)
                    .Select(e => new
                    {
                        name = e.Name,
                        path = e.FullName,
                        dir = e is DirectoryInfo,
                        size = e is FileInfo f ? f.Length : (long?)null,
                        modified = e.LastWriteTimeUtc.ToString("o"),
                        hidden = e.Attributes.HasFlag(FileAttributes.Hidden),
                        kind = e is DirectoryInfo ? "dir" : "file",
                    })
                    .OrderByDescending(e => e.dir)
                    .ThenBy(e => e.name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                // At a drive root, Parent is null and parent becomes "", the same path the root
                // view reports for itself.
                msg = new { type = "fs-list-result", reqId, path = dir.FullName, parent = dir.Parent?.FullName ?? "", entries };
            }
        }
        catch (Exception e)
        {
            // An error reply keeps reqId and the requested path so the requester can match it to
            // its request.
            msg = new { type = "fs-list-result", reqId, path, error = Friendly(e) };
        }
        await TrySendAsync(msg);
    }

    private static List<object> RootEntries()
    {
        var list = new List<object>();
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Known folders that resolve to empty or don't exist are skipped.
        void Add(string name, string? p) { if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) list.Add(new { name, path = p, dir = true, kind = "special" }); }
        Add("Radna površina", DesktopPath());
        Add("Dokumenti", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        Add("Preuzimanja", Path.Combine(profile, "Downloads"));
        Add("Korisnički folder", profile);
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Drives that are not ready are skipped. The per-drive try keeps one failing drive
                // from losing the rest of the list.
                if (!drive.IsReady) continue;
                var label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "Lokalni disk" : drive.VolumeLabel;
                list.Add(new { name = label + " (" + drive.Name.TrimEnd('\\') + ")", path = drive.RootDirectory.FullName,
                    dir = true, kind = "drive", total = drive.TotalSize, free = drive.AvailableFreeSpace });
            }
            catch { }
        }
        return list;
    }

    public void AbortAll()
    {
        foreach (var kv in _incoming)
        {
            // ConcurrentDictionary allows removal during enumeration, and TryRemove keeps a
            // concurrent finisher from discarding the same entry twice.
            if (_incoming.TryRemove(kv.Key, out var inc)) DiscardIncoming(inc);
        }
        foreach (var o in _outgoing.Values)
        {
            // Outgoing entries stay in the dictionary here. Each SendFileAsync removes its own in
            // its finally block after seeing the cancel.
            o.Finished.TrySetResult("sesija je završena");
            o.Cts.Cancel();
        }
    }

    private static string DesktopPath() => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    private static string SafeFileName(string name)
    {
        // Mapping '/' to '\' lets GetFileName drop directory parts written with either separator.
        // For example, "a/b/c.txt" becomes "c.txt".
        name = Path.GetFileName(name.Replace('/', '\\'));
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        // Trailing dots are removed, so "report." becomes "report". A name that ends up empty
        // becomes "fajl".
        name = name.Trim().TrimEnd('.');
        return string.IsNullOrEmpty(name) ? "fajl" : name;
    }

    private static string UniquePath(string path)
    {
        // Example: if "x.txt" exists, the candidates are "x (1).txt", then "x (2).txt", and so on
        // with no upper bound. For "x.pdf.part" the number goes before ".part".
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var baseName = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var i = 1; ; i++)
        {
            var candidate = Path.Combine(dir, $"{baseName} ({i}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Received and LastAck are plain fields, updated by HandleChunkAsync as each chunk is written.
    /// </summary>
    private sealed class Incoming
    {
        public Incoming(uint id, string finalPath, string partPath, long size, FileStream stream)
        {
            Id = id; FinalPath = finalPath; PartPath = partPath; Size = size; Stream = stream;
        }

        public uint Id { get; }
        public string FinalPath { get; }
        public string PartPath { get; }
        public long Size { get; }
        public FileStream Stream { get; }
        public long Received;
        public long LastAck;
    }

    private static long FreeSpace(string dir)
    {
        try
        {
            // Free space is read for the drive that holds the full path's root.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!).AvailableFreeSpace;
        }
        catch
        {
            return long.MaxValue;
        }
    }

    private static string Friendly(Exception ex) => ex is UnauthorizedAccessException
        ? "Nema dozvole za pristup."
        : ex.Message;

    private static string? Str(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static long Long(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var v) && v.TryGetInt64(out var i) ? i : 0;

    private sealed class Outgoing
    {
        public readonly TaskCompletionSource Accepted =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Continuations run asynchronously, so completing these from HandleAsync does not run the
        /// sender's code inline on the message handler.
        /// </summary>
        public readonly TaskCompletionSource<string?> Finished =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly CancellationTokenSource Cts = new();
        /// <summary>
        /// Starts at zero and gains one count per ack. Extra counts only cause harmless rechecks of
        /// the window condition.
        /// </summary>
        public readonly SemaphoreSlim AckSignal = new(0);
        public long Acked;
    }
}
