/*
 * Runs a local HTTP server for one test and points a freshly saved config at it. Each request is
 * logged to Received as method, path and body, then answered with the status and body the handler
 * gives for its path. Parallel runs are off for the assembly, so the process-wide variable that
 * picks the config folder is never shared by two tests.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudMonitor.Tests;

/// <summary>
/// The server for a test: an HttpListener on 127.0.0.1 that answers each request through the
/// test's handler and keeps what it received. The config lives in a new temporary ApplicationData
/// folder (Mono reads XDG_CONFIG_HOME for it) and points ServerUrl here.
/// </summary>
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();

    public string Url { get; }
    public ConcurrentQueue<string> Received { get; } = new ConcurrentQueue<string>();

    public TestServer(AppConfig config, Func<string, (int Status, string Body)> handler)
    {
        // Port 0 lets the system pick a free loopback port, which is read and then released for
        // the HttpListener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        UseNewConfigFolder();
        // The caller's config object is changed in place before it is saved.
        config.ServerUrl = Url;
        ConfigService.Save(config);

        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                // Once Dispose closes the listener, listening stops and the loop ends.
                HttpListenerContext context = await listener.GetContextAsync();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                Received.Enqueue(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + body);
                (int status, string answer) = handler(context.Request.Url.AbsolutePath);
                byte[] data = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        });
    }

    public static string UseNewConfigFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "cloudmonitor-tests-" + Guid.NewGuid());
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        return folder;
    }

    public void Dispose()
    {
        listener.Close();
    }
}
