/*
 * Posts a heartbeat payload to the server as JSON and reduces the outcome to one success flag.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CloudMonitor;

public static class HeartbeatService
{
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// True only when the server accepted the heartbeat.
    /// </summary>
    public static async Task<bool> SendAsync(HeartbeatPayload payload)
    {
        try
        {
            // The payload goes as UTF-8 JSON, starting like {"MonitorCode":"HALL".
            using var content = new StringContent(
                JsonConvert.SerializeObject(payload),
                Encoding.UTF8,
                "application/json");

            using HttpResponseMessage response = await Http.PostAsync(
                ConfigService.Load().ServerUrl + "/api/heartbeat",
                content);

            // Any non-success answer, such as 404, gives false, and timeouts and connection errors
            // land in the catch.
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
