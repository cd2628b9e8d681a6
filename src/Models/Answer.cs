/*
 * Stores one answer text linked to its Prompt through PromptId; Newtonsoft serialization skips the
 * navigation property, and Date defaults to local creation time.
 */
using Newtonsoft.Json;
using System;

namespace GeminiWA.Models
{
    public class Answer
    {
        public Guid Id { get; set; } 

        public string? Text { get; set; }


        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "PromptId is required.")]
        public Guid PromptId { get; set; }

        [JsonIgnore]
        public virtual Prompt? Prompt { get; set; }

        public DateTime Date { get; set; } = DateTime.Now;
    }
}
