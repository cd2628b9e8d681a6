/*
 * Posts an image URL to Azure AI Vision with the read feature and returns the parsed text blocks.
 * Only the URL is sent, so the service must reach the image itself.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Azure.AI.Vision.ImageAnalysis;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace GeminiWA.Data
{
    /// <summary>
    /// Reads the text of a picture with Azure AI Vision (the "read" feature); the endpoint and key
    /// come from the ImageAnalysis settings.
    /// </summary>
    public class ImageAnalysisService
    {
        private readonly HttpClient Http;
        private readonly IConfiguration Configuration;

        public ImageAnalysisService(HttpClient http, IConfiguration configuration)
        {
            Http = http;
            Configuration = configuration;
        }

        public async Task<ImageAnalysisResult> GetTextFromImageUrl(string imageUrl)
        {
            var request = new HttpRequestMessage(HttpMethod.Post,
                $"{Configuration["ImageAnalysis:Endpoint"]}computervision/imageanalysis:analyze?features=read&api-version=2024-02-01")
            {
                Content = new StringContent(JsonConvert.SerializeObject(new { url = imageUrl }), Encoding.UTF8, "application/json")
            };
            // The key is read from configuration on each call and sent in this request's
            // subscription header.
            request.Headers.Add("Ocp-Apim-Subscription-Key", Configuration["ImageAnalysis:Key"]);
            var response = await Http.SendAsync(request);
            // A non-success status throws HttpRequestException instead of returning an empty
            // result.
            response.EnsureSuccessStatusCode();
            // Web defaults match names case-insensitively, so camelCase JSON fills Blocks, Lines
            // and Text.
            return System.Text.Json.JsonSerializer.Deserialize<ImageAnalysisResult>(await response.Content.ReadAsStringAsync(),
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
    }
}
