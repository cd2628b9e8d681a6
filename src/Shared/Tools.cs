using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;

namespace GeminiWA.Shared
{
    public static class Tools
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Base address of the BotHub service, from the BotHubUrl setting; Program sets it at start.
        /// </summary>
        public static string BotHubUrl { get; set; } = "";

        /// <summary>
        /// Text to speech through BotHub's audio/speech; returns the audio as base64, or an empty
        /// string when the service fails.
        /// </summary>
        public static async Task<string> DoTTS(string apiKey, string text, string voice)
        {
            var body = new { model = "tts-1", input = text, voice };
            var request = new HttpRequestMessage(HttpMethod.Post, BotHubUrl.TrimEnd('/') + "/audio/speech")
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            var response = await client.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                return "";
            return Convert.ToBase64String(await response.Content.ReadAsByteArrayAsync());
        }
    }
}
