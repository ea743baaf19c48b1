/*
 * Data sent to HeartbeatService.SendAsync, filled by Form1 for each heartbeat.
 */
namespace CloudMonitor;

public class HeartbeatPayload
{
    public string MonitorCode { get; set; } = "";
    public string AppVersion { get; set; } = "1.0.0";
    public string MachineName { get; set; } = "";
    public string WindowsVersion { get; set; } = "";
    public string CurrentUrl { get; set; } = "";
    public string Status { get; set; } = "attivo";
    public bool AutoStartEnabled { get; set; }
    /// <summary>
    /// Null when the most recent heartbeat or status check succeeded.
    /// </summary>
    public string? LastError { get; set; }
    public string LocalTime { get; set; } = "";
}
