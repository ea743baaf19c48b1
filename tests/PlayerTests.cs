using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace CloudMonitor.Tests;

/// <summary>
/// Each test runs Form1 as Program does, on the display, against a TestServer, and looks at its
/// forms from the test's thread.
/// </summary>
public class PlayerTests : IDisposable
{
    private const string PlayerTitle = "CloudMonitor";
    private const string DialogTitle = "Configurazione CloudMonitor";
    private const string HeartbeatFromHall = "POST /api/heartbeat {\"MonitorCode\":\"HALL\"";

    [Fact]
    public void OnFirstStartTheDialogOpensAndEsciEndsTheProgram()
    {
        using var server = new TestServer(new AppConfig(), path => (200, "{}"));
        // The program ends its own process here, so it runs as one; Escape in the dialog is "Esci".
        using Process program = Process.Start(new ProcessStartInfo(typeof(Form1).Assembly.Location) { UseShellExecute = false });

        // Not waited on by itself: xdotool's --sync waits for the dialog with no end, and the
        // bounded wait for the program below covers both.
        using Process escape = Process.Start("xdotool", "search --sync --onlyvisible --name \"" + DialogTitle + "\" mousemove --window %1 5 5 key Escape");

        Assert.True(program.WaitForExit(30000), "the program did not end");
        Assert.Equal(0, program.ExitCode);
    }

    [Fact]
    public void SavingTheDialogKeepsOnlyAValidCodeAndSendsAHeartbeat()
    {
        using var server = new TestServer(new AppConfig(), path =>
            (200, path.StartsWith("/api/check/") ? "{\"isValid\":" + (path == "/api/check/HALL" ? "true}" : "false}") : "{}"));
        StartPlayer();

        Form dialog = WaitFor(DialogTitle);
        Save(dialog, "NOPE");
        WaitFor(DialogTitle, d => d.Controls.OfType<Label>().Any(l => l.Text == "Codice monitor non valido."));
        AutoStartService.DisableAutoStart();
        dialog.Invoke((Action)(() => dialog.Controls.OfType<CheckBox>().Single().Checked = true));
        Save(dialog, " " + server.Url + "/player/HALL ");

        WaitFor(PlayerTitle);
        Assert.Equal("HALL", ConfigService.Load().MonitorCode);
        Assert.True(ConfigService.Load().AutoStartEnabled && AutoStartService.IsAutoStartEnabled());
        Assert.Contains(server.Received, r => r.StartsWith(HeartbeatFromHall));
    }

    [Fact]
    public void ThePlayerShowsThePageAndFollowsTheRemoteStatus()
    {
        string answer = "{\"ok\":true,\"status\":\"spento\"}";
        using var server = new TestServer(
            new AppConfig { MonitorCode = "HALL", StatusCheckSeconds = 5, AutoStartEnabled = true },
            path => (200, answer));
        AutoStartService.DisableAutoStart();
        StartPlayer();

        WaitFor(PlayerTitle, f => BlackScreen(f).Visible && ShowsToast(f) &&
            Page(f).Source == new Uri(server.Url + "/player/HALL"));
        Assert.Equal(Screen.PrimaryScreen.DeviceName, ConfigService.Load().ScreenDeviceName);
        Assert.False(ConfigService.Load().AutoStartEnabled);

        answer = "{\"ok\":true,\"status\":\"attivo\",\"url\":\"" + server.Url + "/news\"}";
        WaitFor(PlayerTitle, f => !BlackScreen(f).Visible && Page(f).Source == new Uri(server.Url + "/news"));
    }

    [Fact]
    public void TheExitCommandEndsThePlayerAfterItsHeartbeatArrived()
    {
        bool exitSent = false;
        TestServer server = null;
        server = new TestServer(
            new AppConfig { MonitorCode = "HALL", StatusCheckSeconds = 5, HeartbeatSeconds = 10 },
            path =>
            {
                if (path == "/api/status/HALL" && server.Received.Any(r => r.StartsWith(HeartbeatFromHall)))
                {
                    exitSent = true;
                    return (200, "{\"ok\":true,\"status\":\"attivo\",\"command\":\"exit\"}");
                }

                return (200, "{\"ok\":true,\"status\":\"attivo\"}");
            });

        using (server)
        {
            WaitHandle player = StartPlayer();

            Assert.True(player.WaitOne(TimeSpan.FromSeconds(30)), "the player did not exit");
            Assert.True(exitSent);
        }
    }

    [Fact]
    public void CtrlAltCOpensTheDialogAndEscapeEndsThePlayer()
    {
        using var server = new TestServer(new AppConfig { MonitorCode = "HALL" }, path => (200, "{}"));
        WaitHandle player = StartPlayer();

        WaitFor(PlayerTitle);
        Press("ctrl+alt+c");
        Form dialog = WaitFor(DialogTitle);
        dialog.Invoke((Action)dialog.CancelButton.PerformClick);
        WaitFor(PlayerTitle, f => Application.OpenForms.Cast<Form>().All(o => o.Text != DialogTitle));
        Press("Escape");

        Assert.True(player.WaitOne(TimeSpan.FromSeconds(30)), "Escape did not end the player");
    }

    /// <summary>
    /// A test may leave its forms open and autostart on; the forms are closed, so the next player
    /// can run.
    /// </summary>
    public void Dispose()
    {
        AutoStartService.DisableAutoStart();
        foreach (Form form in Application.OpenForms.Cast<Form>().Reverse().Where(f => f.IsHandleCreated).ToArray())
        {
            form.BeginInvoke((Action)form.Close);
        }
    }

    /// <summary>
    /// Mono's WindowsFormsSynchronizationContext posts to the first thread that ran Windows Forms,
    /// so every player runs on this one thread, one after the other.
    /// </summary>
    private static readonly BlockingCollection<Action> Runs = StartFormsThread();

    private static BlockingCollection<Action> StartFormsThread()
    {
        var runs = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            foreach (Action run in runs.GetConsumingEnumerable())
            {
                run();
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return runs;
    }

    private static WaitHandle StartPlayer()
    {
        var ended = new ManualResetEvent(false);
        Runs.Add(() =>
        {
            try
            {
                Application.Run(new Form1());
            }
            finally
            {
                ended.Set();
            }
        });
        return ended;
    }

    /// <summary>
    /// Waits up to 20 seconds for the shown form with this title to meet the condition, which is
    /// checked on the form's own thread.
    /// </summary>
    private static Form WaitFor(string title, Func<Form, bool> condition = null)
    {
        for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(100))
        {
            try
            {
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Text == title && f.Visible);
                if (form != null && (condition == null || (bool)form.Invoke(condition, form)))
                {
                    return form;
                }
            }
            catch (InvalidOperationException)
            {
                // The list of open forms changed while it was read; it is read again.
            }
        }

        throw new TimeoutException("no form \"" + title + "\" as expected; open: " +
            string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.Text)));
    }

    private static void Save(Form dialog, string code)
    {
        dialog.Invoke((Action)(() =>
        {
            dialog.Controls.OfType<TextBox>().Single().Text = code;
            dialog.AcceptButton.PerformClick();
        }));
    }

    private static Panel BlackScreen(Form form) => form.Controls.OfType<Panel>().Single(p => p.Dock == DockStyle.Fill);

    private static WebView2 Page(Form form) => form.Controls.OfType<WebView2>().Single();

    private static bool ShowsToast(Form form) => form.Controls.OfType<Panel>()
        .Any(p => p.Visible && p.Controls.OfType<Label>().Any(l => l.Text == "Per configurare premi CTRL + ALT + C"));

    private static void Press(string keys) => Process.Start("xdotool", "key " + keys).WaitForExit();
}
