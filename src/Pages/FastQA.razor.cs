/*
 * A Blazor page for the "vipuser" role that sends a question to the data service with the
 * signed-in user's stored API key, shows the answer and can show a player for it. On
 * initialization it reads the "UserId" claim from the cascaded authentication state and loads that
 * user's key, which GetAnswer later passes on. The question can also be set from recognized
 * speech, and the busy flag surrounds each awaited service call.
 */
using GeminiWA.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Security.Claims;



namespace GeminiWA.Pages
{
    [Authorize(Roles = "vipuser")]
    [Route("/fastqa")]

    public partial class FastQA : ComponentBase
    {
        [Inject] private IJSRuntime JSRuntime { get; set; }
        [Inject] private DataService dataService { get; set; }
        string userId = "";
        bool busy = false;
        [CascadingParameter] protected Task<AuthenticationState> AuthState { get; set; }

        protected override async Task OnInitializedAsync()
        {
            busy = true; 
            var authState = await AuthState;
            var user = authState.User;
            userId = user.FindFirstValue("UserId");
            ApiKey = await dataService.GetUserApiKey(userId);
            busy = false; 
        }



        //--- get question by speech

        bool IsListening = false;

        /// <summary>
        /// Puts the recognized speech text in as the question and clears IsListening, then calls
        /// StateHasChanged so the new question renders.
        /// </summary>
        async Task ShowRecognizedText(string text)
        {
            question = text;
            IsListening = false;
            StateHasChanged();
        }

        //--- get AI answer on question

        string question = "";
        string answer = "";

        string ApiKey = string.Empty;
        async Task GetAnswer()
        {
            // An empty question only raises a browser alert and skips the service call, so the
            // previous answer stays shown.
            if (string.IsNullOrEmpty(question))
            {
                await JSRuntime.InvokeVoidAsync("alert", $"Question cannot be empty.");
                return;
            }
            // StateHasChanged runs before the await so the busy state can render while the request
            // is pending.
            busy = true; StateHasChanged();

            answer = await dataService.GetGoogleAiResponseAsync(ApiKey, question, 1);

            busy = false; StateHasChanged();
        }



        //--- say AI answer

        bool showplayer = false;

        /// <summary>
        /// Only turns on the player when there is an answer to speak, otherwise it alerts.
        /// </summary>
        async void SayAnswer()
        {
            if (!string.IsNullOrEmpty(answer))
            {
                showplayer = true;
            }
            else
            {
                await JSRuntime.InvokeVoidAsync("alert", $"No answer to speak...");
            }
        }


    }
}
