// Stand-in for the Azure AI Vision Image Analysis SDK result types (no registry here serves that
// package): only the members the client reads, filled from the service's JSON by ImageAnalysisService.
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Azure.AI.Vision.ImageAnalysis
{
    /// <summary>
    /// Result of an analysis with the "read" feature.
    /// </summary>
    public class ImageAnalysisResult
    {
        [JsonPropertyName("readResult")]
        public ReadResult Read { get; set; } = new();
    }

    /// <summary>
    /// The text found in the image, grouped in blocks.
    /// </summary>
    public class ReadResult
    {
        public List<DetectedTextBlock> Blocks { get; set; } = new();
    }

    public class DetectedTextBlock
    {
        public List<DetectedTextLine> Lines { get; set; } = new();
    }

    public class DetectedTextLine
    {
        public string Text { get; set; } = "";
    }
}
