/*
 * Stands in for the launcher API in tests. It listens on a free localhost port and answers
 * requests one at a time from a queue of status/body pairs. It also records the method, path and
 * body of each request, so tests can check what the client sent.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// A loopback HTTP listener that answers each request with the next of the given answers and
/// records what it was sent.
/// </summary>
internal sealed class FakeApi : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Queue<(int Status, string Body)> _answers;

    public string BaseUrl { get; }
    public List<(string Method, string Path, string Body)> Requests { get; } = new();

    public FakeApi(params (int Status, string Body)[] answers)
    {
        _answers = new Queue<(int, string)>(answers);
        // Binding a TcpListener to port 0 lets the OS pick a free port, which is then released so
        // HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // BaseUrl adds /api while the listener prefix is the root, so every recorded path starts
        // with /api/launcher/.
        BaseUrl = $"http://localhost:{port}/api";
        _listener.Prefixes.Add($"http://localhost:{port}/");
        _listener.Start();
        // Serving runs in the background and is not awaited.
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream);
            Requests.Add((context.Request.HttpMethod, context.Request.Url!.AbsolutePath, await reader.ReadToEndAsync()));
            // Answers are used in order, one per request, so a test must queue one answer for each
            // call it makes.
            var (status, body) = _answers.Dequeue();
            context.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
