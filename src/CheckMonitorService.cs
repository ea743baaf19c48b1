/*
 * Asks the server whether a monitor code is valid, and turns every outcome, including a failed
 * request, into a result whose message can be shown.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CloudMonitor;

public class CheckMonitorResult
{
    public bool ServerReachable { get; set; }
    public bool IsValid { get; set; }
    public string Message { get; set; } = "";
}

public static class CheckMonitorService
{
    /// <summary>
    /// One client with a ten-second timeout is shared by every check.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Asks the server whether the code belongs to a monitor; without an answer ServerReachable
    /// stays false.
    /// </summary>
    public static async Task<CheckMonitorResult> CheckAsync(string code)
    {
        try
        {
            // The server URL is read from the saved config on each call. Escaping keeps the code
            // one path segment, so "SALA 1" becomes "/api/check/SALA%201".
            string json = await Http.GetStringAsync(
                ConfigService.Load().ServerUrl + "/api/check/" + Uri.EscapeDataString(code));

            CheckMonitorResult result = JsonConvert.DeserializeObject<CheckMonitorResult>(json);
            result.ServerReachable = true;
            return result;
        }
        catch (Exception ex)
        {
            return new CheckMonitorResult
            {
                Message = "Server non raggiungibile: " + ex.Message
            };
        }
    }
}
