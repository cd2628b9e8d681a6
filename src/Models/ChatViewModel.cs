/*
 * Copies Chat's scalar fields and adds a UserName string, carrying no navigation properties that
 * would pull related objects along.
 */
using System;

namespace GeminiWA.Models
{
    public class ChatViewModel
    {
        public Guid Id { get; set; }

        public DateTime Date { get; set; }

        public string? UserId { get; set; }

        public string? Description { get; set; }

        public string? ChatContent { get; set; }

        public bool IsClosed { get; set; }

        public string? UserName { get; set; }

    }
}
