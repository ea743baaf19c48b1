namespace CloudMonitor;

/// <summary>
/// The player's saved settings. ScreenIndex -1 means no screen has been chosen yet, so the primary
/// screen is taken and saved back.
/// </summary>
public class AppConfig
{
    public string ServerUrl { get; set; } = "https://cloudmonitor.obtarex.example";
    public string MonitorCode { get; set; } = "";
    public string ScreenDeviceName { get; set; } = "";
    public int ScreenIndex { get; set; } = -1;
    public int StatusCheckSeconds { get; set; } = 10;
    public int HeartbeatSeconds { get; set; } = 60;
    public bool AllowEscExit { get; set; } = true;
    public bool AutoStartEnabled { get; set; }
    public bool AlwaysOnTop { get; set; } = true;
    public bool HideCursor { get; set; } = true;
    public bool Debug { get; set; }
    public bool Fullscreen { get; set; } = true;
}
