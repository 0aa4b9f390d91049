/*
 * Tests ModelStore's download, resume, install check and delete against a LocalServer on loopback
 * that serves two in-memory byte arrays. Each test builds a two-file ModelInfo that points at that
 * server and a ModelStore rooted in a fresh temporary folder. It then drives DownloadAsync and
 * checks the files on disk, the progress reports and the Range headers the server recorded.
 * ServeAsync writes each body in two halves with an optional pause between them, so a cancellation
 * can land after some bytes have arrived but before the whole file has.
 */
using System.Net;
using Whisperpad.Core;

namespace Whisperpad.Tests;

public class ModelStoreTests
{
    /// <summary>
    /// The value steps by 7 per byte and wraps, so neighbouring bytes differ, and a resume that
    /// appended at the wrong offset would not compare equal to the source.
    /// </summary>
    private static readonly byte[] _encoder = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
    private static readonly byte[] _merges = "a b\nc d\n"u8.ToArray();

    /// <summary>A model of two files, one of them in a sub-folder, served by <paramref name="server"/>.</summary>
    private static ModelInfo Model(LocalServer server) => new("test-model", "Test model", ModelKind.SherpaQwen3, "", "",
        [new("encoder.int8.onnx", server.Url + "/encoder", _encoder.Length), new("tokenizer/merges.txt", server.Url + "/merges", _merges.Length)]);

    /// <summary>Serves both files, honouring a Range request unless told not to.</summary>
    private static async Task ServeAsync(HttpListenerContext context, LocalServer.Received request, bool honourRange, TimeSpan pauseHalfway)
    {
        // Any path other than /encoder gets the merges file.
        var file = request.Path == "/encoder" ? _encoder : _merges;
        var from = 0;
        if (honourRange && request.Headers["Range"] is { } range)
        {
            // Only the open-ended form is understood: the "bytes=" prefix is cut and the trailing
            // dash trimmed, so "bytes=1000-" gives from = 1000.
            from = int.Parse(range["bytes=".Length..].TrimEnd('-'));
            context.Response.StatusCode = 206;
        }
        // The length counts only the bytes from the offset on, matching a 206 body. When the Range
        // header is ignored, from stays 0 and the whole file goes out with the default status.
        context.Response.ContentLength64 = file.Length - from;
        // This is the midpoint of what remains: from 0 of 300,000 gives 150,000, and from 100,000
        // gives 200,000.
        var half = from + (file.Length - from) / 2;
        await context.Response.OutputStream.WriteAsync(file.AsMemory(from, half - from));
        // Flushing lets the client receive the first half before the pause, which is when a
        // progress report can cancel the download.
        await context.Response.OutputStream.FlushAsync();
        await Task.Delay(pauseHalfway);
        await context.Response.OutputStream.WriteAsync(file.AsMemory(half));
    }

    private static ModelStore Store()
    {
        // Each store gets its own new folder, so tests never see each other's files.
        var dir = TestSupport.NewFolder();
        return new ModelStore(() => dir);
    }

    [Fact]
    public async Task DownloadsEveryFileWithProgressToTheTotal()
    {
        using var server = new LocalServer((c, r) => ServeAsync(c, r, honourRange: true, TimeSpan.Zero));
        var model = Model(server);
        var store = Store();
        var reports = new List<DownloadProgress>();

        await store.DownloadAsync(model, new SyncProgress<DownloadProgress>(reports.Add), CancellationToken.None);

        Assert.True(store.IsInstalled(model));
        Assert.Equal(_encoder, File.ReadAllBytes(store.FilePath(model, "encoder.int8.onnx")));
        // The merges file is found through the encoder's folder, which shows that the sub-folder
        // in its LocalName was created under the model's directory.
        Assert.Equal(_merges, File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(store.FilePath(model, "encoder.int8.onnx"))!, "tokenizer", "merges.txt")));
        Assert.Equal(model.SizeBytes, reports[^1].BytesDone);
        Assert.Equal(1, reports[^1].Fraction);
        // Every report, not only the last one, carries the model's full SizeBytes as its total.
        Assert.All(reports, p => Assert.Equal(model.SizeBytes, p.BytesTotal));
        Assert.Contains(reports, p => p.CurrentFile == "tokenizer/merges.txt");
    }

    [Fact]
    public async Task ACancelledDownloadResumesWithARangeRequest()
    {
        using var server = new LocalServer((c, r) => ServeAsync(c, r, honourRange: true, TimeSpan.FromMilliseconds(400)));
        var model = Model(server);
        var store = Store();
        using var cts = new CancellationTokenSource();
        // SyncProgress runs this inside DownloadAsync, so the first report with data cancels while
        // the server is still paused halfway.
        var cancelOnData = new SyncProgress<DownloadProgress>(p => { if (p.BytesDone > 0) cts.Cancel(); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => store.DownloadAsync(model, cancelOnData, cts.Token));
        Assert.False(store.IsInstalled(model));
        // Partial data is kept beside the target file, under the same name with ".partial" added.
        var kept = new FileInfo(store.FilePath(model, "encoder.int8.onnx") + ".partial").Length;
        // A length strictly between 0 and the full size proves the file really was cut short.
        Assert.InRange(kept, 1, _encoder.Length - 1);

        await store.DownloadAsync(model, new SyncProgress<DownloadProgress>(_ => { }), CancellationToken.None);
        Assert.Equal(_encoder, File.ReadAllBytes(store.FilePath(model, "encoder.int8.onnx")));
        // The resume asks for exactly the kept length onward: kept = 150,000 must give
        // "bytes=150000-".
        Assert.Equal($"bytes={kept}-", server.Requests.Last(r => r.Path == "/encoder").Headers["Range"]);
    }

    [Fact]
    public async Task AServerThatIgnoresTheRangeGetsTheWholeFile()
    {
        using var server = new LocalServer((c, r) => ServeAsync(c, r, honourRange: false, TimeSpan.Zero));
        var model = Model(server);
        var store = Store();
        var partial = store.FilePath(model, "encoder.int8.onnx") + ".partial";
        Directory.CreateDirectory(Path.GetDirectoryName(partial)!);
        // This seeds a 1000-byte partial file, so the store asks to resume from byte 1000.
        File.WriteAllBytes(partial, new byte[1000]);

        await store.DownloadAsync(model, new SyncProgress<DownloadProgress>(_ => { }), CancellationToken.None);

        Assert.Equal("bytes=1000-", server.Requests.First(r => r.Path == "/encoder").Headers["Range"]);
        // An exact match means the store dropped the seeded bytes when the server replied with the
        // whole file, instead of appending the full body after them.
        Assert.Equal(_encoder, File.ReadAllBytes(store.FilePath(model, "encoder.int8.onnx")));
        Assert.False(File.Exists(partial));
    }

    [Fact]
    public async Task DeleteRemovesTheFilesThatInstalledSizeCounted()
    {
        using var server = new LocalServer((c, r) => ServeAsync(c, r, honourRange: true, TimeSpan.Zero));
        var model = Model(server);
        var store = Store();
        // Nothing is counted before any download.
        Assert.Equal(0, store.InstalledSize(model));
        await store.DownloadAsync(model, new SyncProgress<DownloadProgress>(_ => { }), CancellationToken.None);
        Assert.Equal(model.SizeBytes, store.InstalledSize(model));

        store.Delete(model);

        Assert.False(store.IsInstalled(model));
        Assert.Equal(0, store.InstalledSize(model));
        // The file in the sub-folder is removed too, not only top-level files.
        Assert.False(File.Exists(store.FilePath(model, "tokenizer/merges.txt")));
    }
}
