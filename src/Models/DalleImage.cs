using System;

namespace GeminiWA.Models
{
    /// <summary>
    /// A generated image saved to Yandex Disk; ImageUrl is its path on the disk and Thumbnail a
    /// small PNG for the gallery.
    /// </summary>
    public class DalleImage
    {
        public Guid Id { get; set; }

        public DateTime Date { get; set; }

        public string? ImageUrl { get; set; }

        public string? Prompt { get; set; }

        public string? RevisedPrompt { get; set; }

        public byte[]? Thumbnail { get; set; }
    }
}
