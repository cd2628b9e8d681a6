using System.Collections.Generic;
using Newtonsoft.Json;

namespace GeminiWA.Models
{
    /// <summary>
    /// The shapes of a Gemini generateContent request and response; ContentItem and ContentPart
    /// also hold a conversation on the client.
    /// </summary>
    public class ChatForApi
    {
        /// <summary>
        /// One turn of a conversation: Role is "user" or "model".
        /// </summary>
        public class ContentItem
        {
            [JsonProperty("role")]
            public string? Role { get; set; }

            [JsonProperty("parts")]
            public List<ContentPart> Parts { get; set; } = new List<ContentPart>();
        }

        /// <summary>
        /// Either a text or an inline picture.
        /// </summary>
        public class ContentPart
        {
            [JsonProperty("text", NullValueHandling = NullValueHandling.Ignore)]
            public string? Text { get; set; }

            [JsonProperty("inline_data", NullValueHandling = NullValueHandling.Ignore)]
            public InlineData? InlineData { get; set; }
        }

        public class InlineData
        {
            [JsonProperty("mime_type")]
            public string? MimeType { get; set; }

            /// <summary>
            /// The file's bytes in base64.
            /// </summary>
            [JsonProperty("data")]
            public string? Data { get; set; }
        }

        public class GenerationConfig
        {
            [JsonProperty("temperature")]
            public double Temperature { get; set; }
        }

        public class GeminiRequest
        {
            [JsonProperty("contents")]
            public List<ContentItem> Contents { get; set; } = new List<ContentItem>();

            [JsonProperty("generationConfig")]
            public GenerationConfig GenerationConfig { get; set; } = new GenerationConfig();
        }

        public class Candidate
        {
            [JsonProperty("content")]
            public ContentItem? Content { get; set; }
        }

        public class GeminiResponse
        {
            [JsonProperty("candidates")]
            public List<Candidate> Candidates { get; set; } = new List<Candidate>();
        }
    }
}
