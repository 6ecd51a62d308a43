using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RaldaRix.Services
{
    /// <summary>
    /// Very small wrapper around OpenAI Chat Completions API.
    /// The key is taken from the constructor.
    /// </summary>
    public class OpenAiClient
    {
        private readonly HttpClient _http;
        private readonly string _apiKey;

        public OpenAiClient(string apiKey)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentNullException(nameof(apiKey));

            _apiKey = apiKey;
            // One HttpClient per instance, reused for every request; the 60-second timeout fails a
            // request that hangs, and AskAsync then returns that failure as text.
            _http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(60)
            };
            // The bearer key is set once as a default header, so every request from this client
            // carries it.
            _http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", _apiKey);
        }

        /// <summary>
        /// True when the Lanretia service the agent and the grounded chat talk to (LANRETIA_API_BASE)
        /// answers its health check within five seconds.
        /// </summary>
        public static async Task<bool> IsLocalServerAvailable()
        {
            var apiBase = Environment.GetEnvironmentVariable("LANRETIA_API_BASE")?.TrimEnd('/') ?? "https://api.lanretia.example";
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                using var res = await http.GetAsync(apiBase + "/health").ConfigureAwait(false);
                return res.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// What keeps the agent from answering (no session, service unreachable), or null when
        /// nothing is missing and the model itself failed.
        /// </summary>
        public static async Task<string> MissingRequirementsMessageAsync(bool isImageRequest)
        {
            if (string.IsNullOrWhiteSpace(AuthenticationService.GetAuthTokenForApi()))
                return "Sign in to use the drawing assistant, then try again.";
            if (!await IsLocalServerAvailable().ConfigureAwait(false))
                return "I can't reach the Lanretia service" + (isImageRequest ? " to read the image" : "") + ". Check your connection and try again.";
            return null;
        }

        /// <summary>
        /// Sends a question to the ChatGPT model and returns the answer text.
        /// </summary>
        public async Task<string> AskAsync(string question)
        {
            try
            {
                var requestBody = JsonConvert.SerializeObject(new
                {
                    model = "gpt-4o-mini", // cheap and fast model; adjust if needed
                    messages = new object[]
                    {
                        new { role = "system", content = "You are an AutoCAD technical assistant. Answer clearly and concisely." },
                        new { role = "user", content = question }
                    },
                    max_tokens = 500
                });

                using var content = new StringContent(requestBody, Encoding.UTF8, "application/json");
                using var response = await _http.PostAsync("https://api.openai.com/v1/chat/completions", content)
                                                .ConfigureAwait(false);

                // Non-success status codes throw here and end up as the error string below, not as
                // parsed content.
                response.EnsureSuccessStatusCode();

                var jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Read "choices[0].message.content"
                var text = JObject.Parse(jsonString)?["choices"]?[0]?["message"]?["content"]?.ToString();

                if (string.IsNullOrWhiteSpace(text))
                    return "[OpenAI Error] Empty response content.";

                return text.Trim();
            }
            catch (Exception ex)
            {
                return "[OpenAI Error] " + ex.Message;
            }
        }
    }
}
