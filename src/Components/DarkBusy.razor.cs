/*
 * Renders a fixed, centered Bootstrap spinner with a screen-reader label and no parameters; the
 * image form and ImageView show it in place of their content while work is pending.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GeminiWA.Data;
using GeminiWA.Models;
using System.Net.Http;
namespace GeminiWA.Components
{
    public class DarkBusy : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<div class=\"d-flex justify-content-center\"><div class=\"spinner-border text-primary\" role=\"status\"><span class=\"sr-only\">Loading...</span></div></div>");
        }
    }
}
