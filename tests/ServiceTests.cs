/*
 * Exercises the status, check and heartbeat services against a TestServer, and the autostart
 * service against the current user's registry.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace CloudMonitor.Tests;

public class ServiceTests
{
    [Fact]
    public async Task StatusIsReadFromTheServerAndIsNullOnAnErrorOrNoServer()
    {
        // Only the HALL status path answers 200; every other path gets 500 with an empty body.
        using (var server = new TestServer(new AppConfig(), path => path == "/api/status/HALL"
            ? (200, "{\"ok\":true,\"status\":\"spento\",\"command\":\"reload\",\"url\":\"http://x/\",\"reload\":true}")
            : (500, "")))
        {
            PlayerStatus status = await StatusService.GetStatusAsync("HALL");
            Assert.True(status.Ok);
            Assert.Equal("spento", status.Status);
            Assert.Equal("reload", status.Command);
            Assert.Equal("http://x/", status.Url);
            Assert.True(status.Reload);

            // The 500 answer for OTHER makes GetStatusAsync return null.
            Assert.Null(await StatusService.GetStatusAsync("OTHER"));
        }

        // The listener is closed once the using block ends, so the same request now fails to
        // connect and also gives null.
        Assert.Null(await StatusService.GetStatusAsync("HALL"));
    }

    [Fact]
    public async Task CheckSaysWhenTheServerCannotBeReached()
    {
        // Creating and disposing a server leaves the saved ServerUrl pointing at a free port with
        // nothing listening on it.
        new TestServer(new AppConfig(), path => (200, "")).Dispose();

        CheckMonitorResult result = await CheckMonitorService.CheckAsync("HALL");
        Assert.False(result.ServerReachable);
        Assert.StartsWith("Server non raggiungibile", result.Message);
    }

    [Fact]
    public async Task HeartbeatIsPostedAsJsonAndFailsOnAnErrorStatus()
    {
        bool accept = true;
        using var server = new TestServer(new AppConfig(), path => (accept ? 200 : 404, ""));

        Assert.True(await HeartbeatService.SendAsync(new HeartbeatPayload { MonitorCode = "HALL" }));
        // Received holds one "method path body" entry for the single request made so far.
        Assert.StartsWith("POST /api/heartbeat {\"MonitorCode\":\"HALL\"", server.Received.Single());

        accept = false;
        Assert.False(await HeartbeatService.SendAsync(new HeartbeatPayload { MonitorCode = "HALL" }));
    }

    [Fact]
    public void AutoStartIsTurnedOnAndOff()
    {
        // If autostart was on before the test, the finally block turns it on again.
        bool before = AutoStartService.IsAutoStartEnabled();
        try
        {
            Assert.True(AutoStartService.EnableAutoStart());
            Assert.True(AutoStartService.IsAutoStartEnabled());
            Assert.True(AutoStartService.DisableAutoStart());
            Assert.False(AutoStartService.IsAutoStartEnabled());
        }
        finally
        {
            if (before)
            {
                AutoStartService.EnableAutoStart();
            }
        }
    }
}
