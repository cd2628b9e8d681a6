/*
 * One prompt and its answer inside a chat, tied to the owning Chat through ChatId and keyed by a
 * long Id.
 */
using Newtonsoft.Json;
using System;
using System.Text.Json.Serialization;

namespace GeminiWA.Models
{
    public class ChatPrompt
    {
        public long Id { get; set; }
        public string? Text { get; set; }

        public string? Answer { get; set; }

        public Guid ChatId { get; set; }

        public virtual Chat Chat { get; set; }
    }
}
