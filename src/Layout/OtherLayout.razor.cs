/*
 * Lays out pages shown without the sidebar: a primary-coloured page with a header row holding the
 * logo and the title, followed by the routed page's Body in an article. It has no authorization
 * view and makes no JavaScript call. It also emits the error banner that Blazor reveals on an
 * unhandled exception.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace GeminiWA.Layout
{
    public class OtherLayout : LayoutComponentBase
    {
        private const string CssScope = "b-ziud9jjwd5";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page bg-primary");
            builder.AddAttribute(2, CssScope);
            builder.OpenElement(3, "main");
            builder.AddAttribute(4, CssScope);

            // Header row with logo and title
            builder.AddMarkupContent(5,
                $"<div class=\"row ps-4 align-items-center\" {CssScope}>" +
                $"<div class=\"col-2 justify-content-center\" {CssScope}><img src=\"/images/robot64.png\" width=\"64\" {CssScope}></div> " +
                $"<div class=\"col-4 justify-content-start\" {CssScope}><h2 class=\"text-light\" {CssScope}>Gemini AI</h2></div> " +
                $"<div class=\"col-4 justify-content-end\" {CssScope}></div></div>");

            builder.OpenElement(6, "article");
            builder.AddAttribute(7, "class", "content px-4 bg-primary");
            builder.AddAttribute(8, CssScope);
            builder.AddContent(9, Body);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Placed after the page div closes, as its sibling. Blazor's script finds it by the
            // blazor-error-ui id to show it, and wires the reload and dismiss links by their
            // classes.
            builder.AddMarkupContent(10,
                $"<div id=\"blazor-error-ui\" {CssScope}>\r\n    An unhandled error has occurred.\r\n    " +
                $"<a href class=\"reload\" {CssScope}>Reload</a>\r\n    " +
                $"<a class=\"dismiss\" {CssScope}>🗙</a></div>");
        }

        [Inject]
        IJSRuntime JSRuntime { get; set; } = default!;
    } // End of class
} // end of namespace
