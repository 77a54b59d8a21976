using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>
/// Stand-in for Waystone's licence server, for local runs and tests. It hands out fresh challenges
/// and refuses everything else with 403, as a licence server does for a key it does not accept:
/// it never activates, renews or serves a release.
/// </summary>
sealed class LicenseServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();

    /// <summary>
    /// Listens on the given address, such as http://127.0.0.1:47811.
    /// </summary>
    internal LicenseServer(string address)
    {
        listener.Prefixes.Add(address.TrimEnd('/') + "/");
        listener.Start();
        listener.BeginGetContext(Answer, null);
    }

    void Answer(IAsyncResult result)
    {
        HttpListenerContext context;
        try
        {
            context = listener.EndGetContext(result);
            listener.BeginGetContext(Answer, null);
        }
        catch (HttpListenerException) { return; }
        catch (ObjectDisposedException) { return; }
        using (HttpListenerResponse response = context.Response)
        {
            if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/api/challenge")
            {
                byte[] challenge = new byte[32];
                using (var random = RandomNumberGenerator.Create()) random.GetBytes(challenge);
                byte[] body = Encoding.UTF8.GetBytes("{\"challenge\":\"" + Convert.ToBase64String(challenge) + "\"}");
                response.ContentType = "application/json";
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            else response.StatusCode = 403;
        }
    }

    public void Dispose() { listener.Close(); }

    static void Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Usage: mono LicenseServer.exe http://127.0.0.1:PORT");
            Environment.Exit(2);
        }
        using (new LicenseServer(args[0]))
        {
            Console.WriteLine("Licence server stand-in on " + args[0] + ". Stop it with Ctrl+C.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
