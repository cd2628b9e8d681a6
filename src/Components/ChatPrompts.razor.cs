/*
 * Loads a chat and its prompts by the cascaded ChatId on initialization, with busy set while both
 * loads run. A single prompt can be opened in another browser window through JavaScript interop.
 * TextToSpeech stores the text and sets the flag that shows an audio player.
 */
using DevExpress.Blazor;
using GeminiWA.Data;
using GeminiWA.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static GeminiWA.Models.ChatForApi;


namespace GeminiWA.Components
{
    public partial class ChatPrompts : ComponentBase
    {
        [CascadingParameter]
        protected Task<AuthenticationState> AuthState { get; set; }

        [CascadingParameter]
        public Guid ChatId { get; set; }

        [Parameter] public EventCallback<Guid> DoNewRequest { get; set; }


        [Inject]
        DataService DataService { get; set; }

        [Inject]
        private IJSRuntime JSRuntime { get; set; }

        bool busy = false;

        bool showplayer = false;

        bool ViewModalChat = false;

        List<ChatPrompt> items = new List<ChatPrompt>();
        List<ContentItem> conversation = new List<ContentItem>();

        Chat Chat = new Chat();


        protected override async Task OnInitializedAsync()
        {
            busy = true;
            // The chat record and its prompts are fetched one after the other, both keyed by the
            // same ChatId.
            Chat = await DataService.GetChatAsync(ChatId);
            items = await DataService.GetChatPromptsAsync(ChatId);
            busy = false;
        }

        private async Task ShowInNewTab(long Id)
        {
            // No target is passed, so window.open uses its default of a new browsing context.
            await JSRuntime.InvokeVoidAsync("open", $"single-chat-prompt/{Id}");
        }

        /// <summary>
        /// Default player text, used until TextToSpeech supplies a non-empty string.
        /// </summary>
        string TextForAudio = "Однажды, с суровую зимнюю пору сижу за решеткой в темнице сырой";

        public async Task TextToSpeech(string text)
        {
            // Null or empty text returns early, keeping the previous text and player state.
            if (string.IsNullOrEmpty(text)) return;
            TextForAudio = text;
            // showplayer stays true once set, so later calls only replace the text.
            showplayer = true;
        }

        string question = "";

    }
}
