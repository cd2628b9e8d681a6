/*
 * Page for users in the vipuser role that sends a prompt to an Azure model through the data
 * service and keeps the reply in output. On initialization it reads the UserId claim from the
 * cascaded authentication state and uses it to load that user's Azure API key and endpoint.
 * GetAnswer then passes those, along with the assistant definition, prompt, model, temperature and
 * token limit, to the service.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using GeminiWA.Data;

namespace GeminiWA.Pages;

[Authorize(Roles = "vipuser")]
public partial class AzurePromptPage()
{
    [CascadingParameter] protected Task<AuthenticationState> AuthState { get; set; }
    [Inject] DataService DataService { get; set; }

    private bool isbusy;
    private string userId = "";
    /// <summary>
    /// These are the choice lists for temperature, token limit and model; the defaults below for
    /// those three settings are each one of these entries.
    /// </summary>
    private List<float> temperatures = [0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 0.6f, 0.7f, 0.8f, 0.9f, 1.0f];
    private List<int> MaxTokens = [256, 512, 1024, 2048];
    private List<string> MyModels = ["my-gpt-4o-mini", "my-gpt-35-turbo", "my-gpt-4-turbo", "my-gpt-4o"];
    private string output = string.Empty;

    private string prompt = "";
    private string apikey = "";
    private string endpoint = "";
    private string assistantdef = "Ты полезный помощник";
    private string model = "my-gpt-4o-mini";
    private float temperature = 0.6f;
    private int actualmaxtokens = 1024;


    protected override async Task OnInitializedAsync()
    {
        var authstate = await AuthState;
        userId = authstate.User.FindFirstValue("UserId");
        apikey = await DataService.GetAzureApiKeyAsync(userId);
        endpoint = await DataService.GetAzureEndPointAsync(userId);
    }

    private async Task GetAnswer()
    {
        isbusy = true;
        output = await DataService.GetAzureAnswerToPromptAsync(apikey, endpoint, assistantdef, prompt, model, temperature, actualmaxtokens);
        isbusy = false;
    }
}
