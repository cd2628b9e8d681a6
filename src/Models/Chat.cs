/*
 * Represents a user's chat with its content, description and closed flag. User is the navigation
 * property matching UserId, and ChatPrompts holds the chat's prompt-answer pairs, which Newtonsoft
 * serialization skips.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Gemini.Data;
using Newtonsoft.Json;

namespace GeminiWA.Models
{
    public class Chat
    {
        public Guid Id { get; set; }

        public DateTime Date { get; set; } 

        public string? UserId { get; set; }

        public string? Description { get; set; }

        public string? ChatContent { get; set; }

        public bool IsClosed { get; set; }

        public virtual ApplicationUser User { get; set; }

        [JsonIgnore]
        public virtual ICollection<ChatPrompt> ChatPrompts { get; set; }

    }
}
