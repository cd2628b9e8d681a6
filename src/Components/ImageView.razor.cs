/*
 * Displays a saved DalleImage received as a cascading parameter: its prompt as a heading, the
 * image, and the revised prompt. On initialization it fetches the image bytes with
 * DataService.GetImageBytesFromYandexDisk, using the stored ImageUrl, and renders them inline as a
 * base64 data URI. When no bytes come back, a short text appears instead. While the fetch runs,
 * IsBusy swaps the view for the DarkBusy spinner.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Threading.Tasks;
using GeminiWA.Data;
using GeminiWA.Models;
using System.Net.Http;
using System.Net.Http.Headers;
using static System.Net.Mime.MediaTypeNames;
using System.Runtime.CompilerServices;
using System.Net.Http.Json;


namespace GeminiWA.Components
{
    public class ImageView : ComponentBase
    {

        private bool IsBusy = false;
        [Inject] IJSRuntime JS { get; set; }
        [Inject] DataService DataService { get; set; }
        /// <summary>
        /// Must be supplied by an ancestor cascade; both BuildRenderTree and OnInitializedAsync
        /// dereference it without a null check.
        /// </summary>
        [CascadingParameter] public DalleImage dalleimage { get; set; } 

        /// <summary>
        /// Null until the fetch completes, and stays null if the service returns null, which
        /// selects the fallback text.
        /// </summary>
        private byte[] bytes;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!IsBusy)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "bg-primary p-3 justify-content-center");

                builder.OpenElement(2, "h5");
                builder.AddAttribute(3, "class", "text-center text-white");
                builder.AddContent(4, dalleimage.Prompt);
                builder.CloseElement();

                builder.OpenElement(5, "p");
                builder.AddAttribute(6, "class", "text-center");
                if (bytes != null)
                {
                    builder.OpenElement(7, "img");
                    builder.AddAttribute(8, "class", "border border-1");
                    // The MIME type is fixed as image/png whatever the bytes contain; the whole
                    // image is embedded in the markup on every render.
                    builder.AddAttribute(9, "src", "data:image/png;base64," + Convert.ToBase64String(bytes));
                    builder.AddAttribute(10, "style", "max-width:50%; max-height:50%");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(11, "<span class=\"text-white\">Упс...</span>");
                }
                builder.CloseElement();

                builder.OpenElement(12, "p");
                builder.AddAttribute(13, "class", "text-white text-center");
                builder.AddContent(14, dalleimage.RevisedPrompt);
                builder.CloseElement();

                builder.CloseElement();
                return;
            }

            builder.OpenComponent<DarkBusy>(15);
            builder.CloseComponent();
        }

        /// <summary>
        /// Blazor renders once when this method first awaits, showing the spinner, and again after
        /// it completes with IsBusy false and the bytes set.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            IsBusy = true;
            bytes = await DataService.GetImageBytesFromYandexDisk(dalleimage.ImageUrl);
            IsBusy = false; 
        }

    }
}
