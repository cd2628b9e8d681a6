/*
 * Sends any visitor who renders this component to /login on initialization, navigating within the
 * running app without a page reload.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;

namespace GeminiWA.Layout
{
    public class RedirectToLogin : ComponentBase
    {
        [Inject] private NavigationManager Navigation { get; set; }

        protected override void OnInitialized()
        {
            Navigation.NavigateTo("/login", forceLoad: false);
        }
    }
}
