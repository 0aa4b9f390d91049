/*
 * Provides shared test helpers: unique temporary folders, a module initializer that redirects
 * AppPaths, a tone WAV, a model installed as placeholder files, an IProgress that reports at once,
 * and a loopback HTTP server. LocalServer picks a free port and accepts requests in a background
 * loop. It handles each request on its own task and records the request before calling the
 * handler. The handler's outcome decides whether the response is closed normally or aborted.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Whisperpad.Core;

namespace Whisperpad.Tests;

internal static class TestSupport
{
    /// <summary>Every path the app resolves lands in a folder of this run, never the user's own.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryRoot() => AppPaths.OverrideRoot(NewFolder());

    public static string NewFolder()
    {
        // A GUID in "N" form gives each folder a unique name under one shared test directory.
        var dir = Path.Combine(Path.GetTempPath(), "whisperpad-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A WAV of a 440 Hz tone between two stretches of silence, as speech would stand in a recording.</summary>
    public static string ToneWav(double silenceSeconds = 0.5, double toneSeconds = 1)
    {
        // Seconds are turned into sample counts at AudioClip.Rate, and the buffer holds silence,
        // then the tone, then silence again.
        int silence = (int)(silenceSeconds * AudioClip.Rate), tone = (int)(toneSeconds * AudioClip.Rate);
        var samples = new float[2 * silence + tone];
        // Half amplitude; the silent stretches keep the zero default of a new float array.
        for (var i = 0; i < tone; i++) samples[silence + i] = 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / AudioClip.Rate);
        var path = Path.Combine(NewFolder(), "speech.wav");
        File.WriteAllBytes(path, new AudioClip(samples).ToWav());
        return path;
    }

    /// <summary>A local model whose files are all present as placeholders.</summary>
    public static ModelStore InstalledStore(ModelInfo model)
    {
        // Each model gets its own folder under DataDir, named from its Id.
        var store = new ModelStore(() => Path.Combine(AppPaths.DataDir, "models-" + model.Id));
        foreach (var file in model.Files)
        {
            var path = store.FilePath(model, file.LocalName);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Each file only holds the text "placeholder", so it satisfies a presence check but is
            // not a real model.
            File.WriteAllText(path, "placeholder");
        }
        return store;
    }
}

/// <summary>Reports on the caller's thread, so a test can act on a report before the next one.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Calls the action at once, unlike Progress&lt;T&gt;, which posts to a captured
    /// SynchronizationContext.
    /// </summary>
    public void Report(T value) => report(value);
}

/// <summary>An HTTP server on 127.0.0.1 for one test; it keeps every request it was sent.</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerContext, Received, Task> _handler;

    public LocalServer(Func<HttpListenerContext, Received, Task> handler)
    {
        _handler = handler;
        // Binding to port 0 lets the system choose a free port, which is read and then released
        // for HttpListener to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        // HttpListener prefixes must end with a slash.
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // The accept loop runs in the background and is not awaited.
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }
    /// <summary>
    /// A concurrent queue, because the handler tasks enqueue from different threads.
    /// </summary>
    public ConcurrentQueue<Received> Requests { get; } = new();

    public sealed record Received(string Method, string Path, string Query, NameValueCollection Headers, byte[] Body)
    {
        public string Text => Encoding.UTF8.GetString(Body);
    }

    public static async Task ReplyAsync(HttpListenerContext context, int status, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, and that ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Each request runs on its own task, so a handler pausing halfway does not hold up
            // other requests.
            _ = Task.Run(async () =>
            {
                var request = context.Request;
                using var body = new MemoryStream();
                await request.InputStream.CopyToAsync(body);
                var received = new Received(request.HttpMethod, request.Url!.AbsolutePath, request.Url.Query, request.Headers, body.ToArray());
                // The request is recorded before the handler runs, so it appears in Requests even
                // if the handler then fails.
                Requests.Enqueue(received);
                try
                {
                    await _handler(context, received);
                    // Close completes the response after the handler has written the body.
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // Abort drops the connection, so the client sees the request fail instead of
                    // getting a truncated body with a success status.
                    context.Response.Abort();
                }
            });
        }
    }

    /// <summary>
    /// Closing the listener makes the pending GetContextAsync throw, which stops the accept loop.
    /// </summary>
    public void Dispose() => _listener.Close();
}
