/*
 * Renders the collapsible side menu: a brand bar whose toggle button flips collapseNavMenu, and a
 * list of NavLink entries grouped by what the signed-in user may see. A Home link is shown to
 * everyone. AddAuthorizedLinks supplies the groups behind the admin and bothubuser roles and a
 * group for any authenticated user, and a final AuthorizeView shows Logout or Login. Each link is
 * built by AddNavLink, and the regions around these helpers give each call its own sequence-number
 * range, so their fixed numbers do not clash with the caller's.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace GeminiWA.Layout
{
    public class NavMenu : ComponentBase
    {
        private const string CssScope = "b-3hfda3jkd7";

        /// <summary>
        /// Starts true, so the menu is collapsed on first render until the toggle button is
        /// clicked.
        /// </summary>
        private bool collapseNavMenu = true;

        /// <summary>
        /// Null when expanded, so the entry list's class becomes " nav-scrollable", and "collapse
        /// nav-scrollable" when collapsed.
        /// </summary>
        private string? NavMenuCssClass => collapseNavMenu ? "collapse" : null;

        private void ToggleNavMenu()
        {
            collapseNavMenu = !collapseNavMenu;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Brand bar with the toggle button
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "top-row ps-3 navbar navbar-dark");
            builder.AddAttribute(2, CssScope);
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "container-fluid");
            builder.AddAttribute(5, CssScope);
            builder.AddMarkupContent(6, $"<a class=\"navbar-brand\" href {CssScope}>GeminiWA</a>");
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "title", "Navigation menu");
            builder.AddAttribute(9, "class", "navbar-toggler");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavMenu));
            builder.AddAttribute(11, CssScope);
            builder.AddMarkupContent(12, $"<span class=\"navbar-toggler-icon\" {CssScope}></span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Menu entries
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", NavMenuCssClass + " nav-scrollable");
            // Any click inside the entry list also flips the state, so picking an entry after
            // opening the menu collapses it again.
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavMenu));
            builder.AddAttribute(16, CssScope);
            builder.OpenElement(17, "nav");
            builder.AddAttribute(18, "class", "flex-column");
            builder.AddAttribute(19, CssScope);
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "nav-item px-3");
            builder.AddAttribute(22, CssScope);

            builder.OpenRegion(23);
            // All rather than Prefix, because the empty href is a prefix of every URL and Home
            // would otherwise be marked active on every page.
            AddNavLink(builder, "", "fa fa-home", "Home", NavLinkMatch.All);
            builder.CloseRegion();

            builder.OpenRegion(24);
            AddAuthorizedLinks(builder, "admin",
                ("AllPrompts", "fa fa-question-circle", "All"),
                ("speech", "fa fa-volume-up", "Speech"));
            builder.CloseRegion();

            builder.OpenRegion(25);
            AddAuthorizedLinks(builder, "bothubuser",
                ("BotHubAnswer", "fa fa-question-circle", "BHPrompt"));
            builder.CloseRegion();

            builder.OpenRegion(26);
            // Null roles leaves Roles unset, so these links appear for any authenticated user
            // regardless of role.
            AddAuthorizedLinks(builder, null,
                ("fastqa", "fa fa-bolt", "FastQA"),
                ("fastchat", "fa fa-comment", "FastChat"),
                ("userprompts", "fa fa-question-circle", "Prompts"),
                ("userchats", "fa fa-comment", "Chat"),
                ("images", "fa fa-camera", "Images"),
                ("ocr", "fa fa-eye", "OCR"),
                ("gallery", "fa fa-images", "Gallery"),
                ("AzurePromptPage", "fa fa-list", "AzPrompt"));
            builder.CloseRegion();

            // Logout when signed in, Login otherwise
            builder.OpenComponent<AuthorizeView>(27);
            builder.AddComponentParameter(28, "Authorized", (RenderFragment<AuthenticationState>)(context => signedIn =>
                AddNavLink(signedIn, "Logout", "fa-solid fa-arrow-right-from-bracket", "Logout")));
            builder.AddComponentParameter(29, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => signedOut =>
                AddNavLink(signedOut, "Login", "fa-solid fa-arrow-right-to-bracket", "Login")));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Wraps the links in one AuthorizeView. With no NotAuthorized fragment, users who fail the
        /// check get nothing in its place. The links array is captured by the fragment and walked
        /// in order on each render.
        /// </summary>
        private static void AddAuthorizedLinks(RenderTreeBuilder builder, string? roles, params (string Href, string Icon, string Text)[] links)
        {
            builder.OpenComponent<AuthorizeView>(0);
            if (roles != null)
            {
                builder.AddComponentParameter(1, "Roles", roles);
            }
            builder.AddComponentParameter(2, "Authorized", (RenderFragment<AuthenticationState>)(context => content =>
            {
                foreach (var link in links)
                {
                    AddNavLink(content, link.Href, link.Icon, link.Text);
                }
            }));
            builder.CloseComponent();
        }

        private static void AddNavLink(RenderTreeBuilder builder, string href, string icon, string text, NavLinkMatch match = NavLinkMatch.Prefix)
        {
            // The region lets this method reuse sequence numbers 0 to 5 on every call, including
            // repeated calls from the loop in AddAuthorizedLinks, without colliding with the
            // caller's numbering.
            builder.OpenRegion(0);
            builder.OpenComponent<NavLink>(1);
            builder.AddComponentParameter(2, "class", "nav-link");
            builder.AddComponentParameter(3, "href", href);
            builder.AddComponentParameter(4, "Match", match);
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(0, $"<span class=\"{icon} px-2\" aria-hidden=\"true\" {CssScope}></span> {text}")));
            builder.CloseComponent();
            builder.CloseRegion();
        }
    }
}
