/*
 * Signs the user out as soon as the /logout route initializes by awaiting the custom provider's
 * Logout, then navigating to /login within the running app.
 */
using GeminiWA.Data;
using Microsoft.AspNetCore.Components;
using System.Threading.Tasks;

namespace GeminiWA.Layout
{
    [Route("/logout")]    
    public class Logout : ComponentBase
    {
        [Inject] private CustomAuthenticationStateProvider AuthenticationService { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }

        private async Task BeginLogout()
        {
            // Awaited first so the login page renders with the cleared authentication state.
            await AuthenticationService.Logout();
            NavigationManager.NavigateTo("/login", forceLoad: false);
        }

        protected override async Task OnInitializedAsync()
        {
            await BeginLogout();
        }
        [Inject] private StorageService StorageService { get; set; }

    }
}
