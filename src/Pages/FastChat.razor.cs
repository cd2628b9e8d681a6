/*
 * Runs a multi-turn chat page for users in the vipuser role. On load it reads the UserId claim and
 * fetches that user's API key. Each question is appended to a running conversation list, and the
 * whole list is sent to the text generator, so the model sees every earlier turn. The reply is
 * appended as a model turn, and both turns are mirrored into a plain-text log. Text passed to
 * MakePrompt goes straight through AskQuestion.
 */
using GeminiWA.Data;
using static GeminiWA.Models.ChatForApi;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using System.Security.Claims;

namespace GeminiWA.Pages
{
    [Authorize(Roles = "vipuser")]
    [Route("/fastchat")]
    public partial class FastChat : ComponentBase
    {

        [Inject]
        private IJSRuntime JSRuntime { get; set; }
        [Inject]
        private DataService dataService { get; set; }

        [CascadingParameter]
        protected Task<AuthenticationState> AuthState { get; set; }

        /// <summary>
        /// Keeps every turn in order, alternating user and model. It is never trimmed, so each
        /// request resends the full history.
        /// </summary>
        private List<ContentItem> conversation = new List<ContentItem>();

        private string userId = "";
        private string question = "";
        private string answer = "";

        private string ApiKey = string.Empty;

        private bool busy = false;
        private bool showplayer = false;

        private string TextForAudio = "";
        private string conversationLog = "";

        private bool IsListening = false;

        protected override async Task OnInitializedAsync()
        {
            busy = true;
            var authState = await AuthState;
            var user = authState.User;

            // FindFirstValue returns null when the claim is absent, and that null is what reaches
            // GetUserApiKey.
            userId = user.FindFirstValue("UserId");

            ApiKey = await dataService.GetUserApiKey(userId);

            busy = false;
        }
        private async Task AskQuestion()
        {
            if (string.IsNullOrEmpty(question))
            {
                await JSRuntime.InvokeVoidAsync("alert", "Please type a question first!");
                return;
            }
            busy = true;
            answer = String.Empty;
            var conversationLine = new ContentItem()
            {
                Role = "user",
                Parts = new List<ContentPart>() {
                    new ContentPart(){ Text=question}
                }
            };
            // The user turn is added before GenerateText so the request ends with the new
            // question.
            conversation.Add(conversationLine);
            conversationLog += "\n\nYou:\n" + question;
            answer = await dataService.GenerateText(conversation, ApiKey);
            conversation.Add(new ContentItem()
            {
                Role = "model",
                Parts = new List<ContentPart>() {
                    new ContentPart(){ Text = answer}
                }
            });

            conversationLog += "\n\nModel:\n" + answer;
            // Clearing the question empties the input for the next turn.
            question = String.Empty;

            StateHasChanged();
            busy = false;
        }

        public async Task TextToSpeech(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                await JSRuntime.InvokeVoidAsync("alert", "Nothing to speak!");
                return;
            }
            // No audio is produced here; these two fields only record the text and make the player
            // visible.
            TextForAudio = text;
            showplayer = true;
        }

        public async Task MakePrompt(string text)
        {
            question = text;
            IsListening = false;
            await AskQuestion();
        }


    }
}
