using System;

namespace GeminiWA.Models
{
    /// <summary>
    /// One prompt of a user; its answers are kept apart and linked by PromptId.
    /// </summary>
    public class Prompt
    {
        public Guid Id { get; set; }

        public string? Text { get; set; }

        public DateTime Date { get; set; }

        public string? UserId { get; set; }
    }
}
