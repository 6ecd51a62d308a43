/*
 * Wraps a JSON array of events in an object and posts it to an ingest endpoint, reporting the
 * outcome as a boolean instead of throwing.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace RaldaRix.Services
{
    /// <summary>
    /// Async HTTP uploader for telemetry batches.
    /// Uses a short timeout so a dead network never blocks AutoCAD.
    /// </summary>
    public class TelemetryUploader
    {
        private readonly string _baseUrl;
        private readonly HttpClient _http = new HttpClient();

        public TelemetryUploader(string baseUrl)
        {
            // Trailing slashes are stripped so that appending the ingest path leaves exactly one
            // slash between them.
            _baseUrl = baseUrl.TrimEnd('/');
            _http.Timeout = TimeSpan.FromSeconds(3);
        }

        public async Task<bool> SendAsync(string jsonArrayPayload)
        {
            try
            {
                // The payload is spliced in verbatim, so it must already be a valid JSON array.
                var body = "{\"events\":" + jsonArrayPayload + "}";
                var content = new StringContent(body, Encoding.UTF8, "application/json");
                var url = _baseUrl + "/telemetry/ingest";
                var resp = await _http.PostAsync(url, content);
                return resp.IsSuccessStatusCode;
            }
            catch
            {
                // Network errors, timeouts and other exceptions all return false, like a
                // non-success status.
                return false;
            }
        }
    }
}
