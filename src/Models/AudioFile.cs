/*
 * Plain data record for an audio result: an id, a date, the prompt and answer texts, and a file
 * name.
 */
using Newtonsoft.Json;
using System;

namespace GeminiWA.Models
{
    public class AudioFile
    {
        public Guid Id { get; set; }

        public DateTime Date { get; set; }

        public string? Prompt { get; set; }

        public string? Answer { get; set; }

        public string? FileName { get; set; }
    }
}
