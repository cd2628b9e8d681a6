/*
 * Sends one system message and one user message to an OpenAI-style chat completions route and
 * returns the first reply or an error string.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GeminiWA.Shared
{
    /// <summary>
    /// Client of an OpenAI-compatible service (BotHub): chat completions at {baseUrl}/chat/completions.
    /// </summary>
    public class OpenAIClient
    {
        /// <summary>
        /// One static HttpClient serves all instances, so each request carries its own key rather
        /// than using default headers.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        private readonly string apiKey;
        private readonly string baseUrl;

        public OpenAIClient(string apiKey, string baseUrl)
        {
            this.apiKey = apiKey;
            // Trimming a trailing '/' keeps the later "/chat/completions" join to a single slash.
            this.baseUrl = baseUrl.TrimEnd('/');
        }

        /// <summary>
        /// Returns the first choice's text, or the service's error.
        /// </summary>
        public async Task<string> CreateChatCompletionAsync(string prompt, string systemRole, string model, double temperature)
        {
            var body = new
            {
                model,
                messages = new[] { new { role = "system", content = systemRole }, new { role = "user", content = prompt } },
                temperature
            };
            var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/chat/completions")
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            var response = await client.SendAsync(request);
            var result = await response.Content.ReadAsStringAsync();
            // Errors return "Error: " plus the body instead of throwing.
            if (!response.IsSuccessStatusCode)
                return "Error: " + result;
            // Reads choices[0].message.content; a body lacking it throws.
            return (string)JObject.Parse(result)["choices"][0]["message"]["content"];
        }
    }
}
