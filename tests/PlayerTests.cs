using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CloudMonitor.Tests;

public class PlayerTests
{
    /// <summary>
    /// Runs Form1 as Program does, on a display: once the monitor's heartbeat has arrived, the
    /// next status answer says "exit", which must end Application.Run.
    /// </summary>
    [Fact]
    public void TheExitCommandEndsThePlayerAfterItsHeartbeatArrived()
    {
        TestServer server = null;
        server = new TestServer(
            new AppConfig { MonitorCode = "HALL", StatusCheckSeconds = 5, HeartbeatSeconds = 10 },
            path => path == "/api/status/HALL"
                ? (200, server.Received.Any(r => r.StartsWith("POST /api/heartbeat {\"MonitorCode\":\"HALL\""))
                    ? "{\"ok\":true,\"status\":\"attivo\",\"command\":\"exit\"}"
                    : "{\"ok\":true,\"status\":\"attivo\"}")
                : (200, ""));

        using (server)
        {
            Exception failure = null;
            var player = new Thread(() =>
            {
                try
                {
                    Application.Run(new Form1());
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            });
            player.SetApartmentState(ApartmentState.STA);
            player.Start();

            Assert.True(player.Join(TimeSpan.FromSeconds(30)), "the player did not exit");
            Assert.Null(failure);
            Assert.Contains("GET /api/status/HALL ", server.Received);
        }
    }
}
