// Stand-in for the licence activation server, which can't be had here. It listens on this
// machine's loopback only and refuses every request the way the real server refuses one:
// an HTTP 4xx with {"error": "..."}. No key is ever activated through it.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BriroNor.Stubs;

public sealed class ActivationServer : IDisposable
{
    public const string Refusal = "This license key is not known to the activation server.";

    readonly HttpListener _listener = new();

    /// <summary>The base URL to give HttpActivationClient, e.g. http://127.0.0.1:5123/.</summary>
    public string Url { get; }

    public ActivationServer(int port = 0)
    {
        if (port == 0)
        {
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = ServeAsync();
    }

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            var body = Encoding.UTF8.GetBytes($"{{\"error\": \"{Refusal}\"}}");
            context.Response.StatusCode = 403;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        using var server = new ActivationServer(args.Length > 0 ? int.Parse(args[0]) : 0);
        Console.WriteLine(server.Url);
        Thread.Sleep(Timeout.Infinite);
    }
}
