/*
 * The page loads the signed-in user's API key and saved prompts, lets a grid add, edit and delete
 * those prompts through the data service, and sends a chosen prompt to an AI along with a value
 * set by a slider. The user id read from the auth claims during initialization is used by every
 * later data call. After each save or delete, the list is reloaded from the service instead of
 * being changed in place. An answer can be passed to an audio player by setting its text and a
 * visibility flag.
 */
using DevExpress.Blazor;
using GeminiWA.Components;
using GeminiWA.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using System.Security.Claims;
using GeminiWA.Models;

namespace GeminiWA.Pages
{
    [Authorize]
    [Route("/userprompts")]
    public partial class UserPrompts : ComponentBase
    {
        [CascadingParameter]
        protected Task<AuthenticationState>? AuthState { get; set; }

        private DxGrid? MyGrid;
        private List<Prompt> items = new();

        private string? userId;
        private bool busy = false;
        private bool showplayer= false;
        private bool aiwaiting=false;
        /// <summary>
        /// Passed to GetAnswerFromAI; the slider handler sets it to the slider value divided by
        /// ten.
        /// </summary>
        private double t { get; set; } = 1;
        /// <summary>
        /// Starts at 10, which matches the starting t of 1 (10 / 10).
        /// </summary>
        private double sliderValue { get; set; } = 10;
        private bool IsListening = false;
        private bool showAnswer=false;
        [Inject]
        private IJSRuntime? JSRuntime { get; set; }
        [Inject]
        private DataService? dataService { get; set; }
        string passwordHash = string.Empty;
        string ApiKey = string.Empty;
        string TextForAudio = "Заглянул я в дымоход - здравствуй Жопа! Новый год!";
        string RecognizedText = string.Empty;
        Answer answer = new Answer();
        protected override async Task OnInitializedAsync()
        {
            var state = await AuthState!;
            userId = state.User.FindFirstValue("UserId");
            busy = true;
            ApiKey = await dataService!.GetUserApiKey(userId);
            items = await dataService!.GetPromptsForUserAsync(userId!);
            busy = false;
        }
        async Task OnEditModelSaving(GridEditModelSavingEventArgs args)
        {
            Prompt newitem = (Prompt)args.EditModel;
            // New rows get a fresh Prompt, and existing rows are matched by Id in the loaded list;
            // the block below then copies Text and UserId either way and sets Date only for new
            // rows.
            Prompt? prompt = args.IsNew ? new() { Text = newitem.Text, Date = DateTime.Now, UserId = userId! } : items.Find(x => x.Id == newitem.Id);
            if (prompt != null)
            {
                prompt.Text = newitem.Text;
                prompt.UserId = userId;
                if (args.IsNew)
                    prompt.Date = DateTime.Now;
            }
            // Edited prompts go through the same AddPromptAsync call as new ones, and the grid
            // list is then reloaded.
            await dataService!.AddPromptAsync(prompt!);
            items = await dataService!.GetPromptsForUserAsync(userId!);
        }
        async Task OnDataItemDeleting(GridDataItemDeletingEventArgs e)
        {
            // The row is matched by Id against the loaded list, so a row missing from items is not
            // deleted.
            Prompt? prompt = items.Find(x => x.Id == ((Prompt)e.DataItem).Id);
            if (prompt != null)
            {
                await dataService!.DeletePrompt(prompt.Id);
                items = await dataService!.GetPromptsForUserAsync(userId!);
            }
        }
        private async Task GetAnswerFromAI(Prompt item)
        {
            aiwaiting = true;
            answer = await dataService!.GetAnswerFromAI(item, ApiKey!,t);
            aiwaiting = false;
            showAnswer = true;
            // Redraws the page after the flags change, so the waiting state clears and the answer
            // is shown.
            StateHasChanged();
        }

        void SayAnswer(Answer item)
        {
            TextForAudio = item.Text;
            showplayer = true;
        }
        async Task MakePrompt(string text)
        {
            Prompt prompt = new Prompt() { Text = text, Date = DateTime.Now, UserId = userId! };
            await dataService!.AddPromptAsync(prompt);
            items = await dataService!.GetPromptsForUserAsync(userId!);
            // Saves the recognized text as a new prompt, reloads the list, then turns off the
            // listening flag.
            IsListening = false;
        }
        private void UpdateSliderValue(ChangeEventArgs e)
        {
            // For example, a slider value of 7 gives t = 0.7.
            t = Convert.ToDouble(e.Value) / 10;
        }      
    }
}
