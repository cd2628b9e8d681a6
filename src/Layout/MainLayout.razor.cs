/*
 * Lays out the signed-in area of the app: a sidebar holding NavMenu, a top bar with the logo, the
 * current user's short name and a clock, and an article that renders the routed page's Body. The
 * render tree is built by hand with fixed sequence numbers. The AuthorizeView fragments write into
 * their own builders, so their numbering restarts at 0. After the first render the layout calls
 * into JavaScript once, targeting the clock and dayOfWeek spans that are emitted as raw markup.
 */
using System.Net.Http.Headers;
using GeminiWA.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace GeminiWA.Layout
{
    public class MainLayout : LayoutComponentBase
    {
        /// <summary>
        /// Added as a bare attribute to every element, including those inside raw markup strings,
        /// so the component's scoped stylesheet selectors match them.
        /// </summary>
        private const string CssScope = "b-9yx36visdj";

        [Inject]
        CustomAuthenticationStateProvider AuthenticationService { get; set; }
        [Inject]
        NavigationManager NavigationManager { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page");
            builder.AddAttribute(2, CssScope);

            // Side menu
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "sidebar");
            builder.AddAttribute(5, CssScope);
            builder.OpenComponent<NavMenu>(6);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(7, "main");
            builder.AddAttribute(8, CssScope);

            // Top bar: logo, user name and clock
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "top-row bg-primary ps-2 navbar navbar-dark align-items-center");
            builder.AddAttribute(11, CssScope);
            builder.AddMarkupContent(12, $"<div class=\"col-4 justify-content-start\" {CssScope}><img src=\"/images/robot64.png\" width=\"64\" {CssScope}></div>");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "col-4 justify-content-end");
            builder.AddAttribute(15, CssScope);
            builder.OpenComponent<AuthorizeView>(16);
            builder.AddComponentParameter(17, "Authorized", (RenderFragment<AuthenticationState>)(context => userContent =>
            {
                userContent.OpenElement(0, "span");
                userContent.AddAttribute(1, "class", "text-light");
                userContent.AddAttribute(2, CssScope);
                // Shows only the part of the name before the first '@', so "name@domain" becomes
                // "name". A name without '@' is shown whole, and a missing identity or name
                // renders nothing.
                userContent.AddContent(3, context.User.Identity?.Name?.Split('@')[0]);
                userContent.CloseElement();
            }));
            builder.AddComponentParameter(18, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => guestContent =>
                guestContent.AddMarkupContent(0, $"<span class=\"text-light\" {CssScope}>You are not logged...</span>")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(19, $"<div class=\"col-4 justify-content-end\" {CssScope}><span class=\"text-light\" id=\"clock\" {CssScope}></span> <span class=\"ms-1 text-light\" id=\"dayOfWeek\" {CssScope}></span></div>");
            builder.CloseElement();

            // Page content
            builder.OpenElement(20, "article");
            builder.AddAttribute(21, "class", "content px-4");
            builder.AddAttribute(22, CssScope);
            builder.AddContent(23, Body);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Awaits the provider's Logout before navigating, so the login page is reached only after
        /// it completes; forceLoad false keeps this a client-side navigation without reloading the
        /// app.
        /// </summary>
        private async Task BeginLogout()
        {
            await AuthenticationService.Logout();
            NavigationManager.NavigateTo("/login", forceLoad: false);
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Runs only once. The clock spans exist in the DOM only after this first render, and
            // repeating the call on every re-render would invoke the JavaScript function again.
            if (firstRender)
            {
                await JSRuntime.InvokeVoidAsync("clockTimer");
            }
        }

        [Inject]
        IJSRuntime JSRuntime { get; set; } = default!;
    } // End of class
} // end of namespace
