/*
 * Polls the server for a monitor's status, command and page URL, mapped onto PlayerStatus.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CloudMonitor;

public class PlayerStatus
{
    public bool Ok { get; set; }
    public string Status { get; set; }
    public string Command { get; set; }
    public string Url { get; set; }
    public bool Reload { get; set; }
}

public static class StatusService
{
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Returns null when the server can't be reached or answers with an error status.
    /// </summary>
    public static async Task<PlayerStatus> GetStatusAsync(string code)
    {
        try
        {
            // GetStringAsync throws on a non-success status, so a 500 answer ends in the catch
            // just like an unreachable server.
            string json = await Http.GetStringAsync(
                ConfigService.Load().ServerUrl + "/api/status/" + Uri.EscapeDataString(code));

            // Newtonsoft matches JSON names without regard to case, so "ok" fills Ok.
            return JsonConvert.DeserializeObject<PlayerStatus>(json);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
