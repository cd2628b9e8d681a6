/*
 * Lets a user enter an image link, preview it, and run text recognition on it, showing the
 * recognized lines in a memo whose height follows the number of lines. BuildRenderTree draws
 * either the form or a Busy component, depending on the busy flag. The flag is set by ReadImage
 * around its awaited call to ImageAnalysisService. The enlarge popup, the preview, the text box
 * and the memo all read the same imageUrl, ShowImage, OCRResult and memoRows fields, so edits and
 * results show up on the next render.
 */
using Azure.AI.Vision.ImageAnalysis;
using DevExpress.Blazor;
using GeminiWA.Components;
using GeminiWA.Data;
using GeminiWA.Models;
using GeminiWA.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;

namespace GeminiWA.Pages
{
    [Route("/ocr")]
    [Authorize(Roles = "vipuser")]
    public class OCRPage : ComponentBase
    {
        [Inject]
        private IJSRuntime JSRuntime { get; set; }
        [Inject]
        private ImageAnalysisService ImageAnalysisService { get; set; }
        [Inject]
        private DataService DataService { get; set; }

        /// <summary>
        /// While true, the whole form is replaced by the Busy component; ReadImage sets it before
        /// the analysis call and clears it on both the success and the failure path.
        /// </summary>
        private bool busy = false;
        private bool ShowImage = false;
        /// <summary>
        /// Starts as a link longer than five characters, so both the preview image and the Analyze
        /// button appear on the first render.
        /// </summary>
        private string imageUrl = "https://abrakadabra.fun/uploads/posts/2022-02/1644407719_2-abrakadabra-fun-p-tekst-na-rukopisnii-2.png";
        private string OCRResult = "";
        /// <summary>
        /// Row count for the result memo; ReadImage resets it to 3 and then sizes it from the
        /// number of recognized lines.
        /// </summary>
        private int memoRows = 3;
        /// <summary>
        /// Assigned only when the analysis call succeeds, so a failed call leaves the previous
        /// result and text in place.
        /// </summary>
        private ImageAnalysisResult imageAnalysisResult;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The popup is always in the render tree, and its Visible parameter follows ShowImage,
            // so opening and closing it is just a matter of changing that field.
            builder.OpenComponent<DxPopup>(0);
            builder.AddComponentParameter(1, "HorizontalAlignment", HorizontalAlignment.Center);
            builder.AddComponentParameter(2, "VerticalAlignment", VerticalAlignment.Top);
            builder.AddComponentParameter(3, "HeaderCssClass", "bg-primary text-white h5 ps-5 text-center");
            builder.AddComponentParameter(4, "HeaderText", "Image");
            builder.AddComponentParameter(5, "CloseOnEscape", true);
            builder.AddComponentParameter(6, "Width", "75vw");
            // Closing and VisibleChanged both write back into ShowImage; without them, a popup
            // closed with Escape would be shown again by the next render passing a stale true.
            builder.AddComponentParameter(7, "Closing", EventCallback.Factory.Create<PopupClosingEventArgs>(this, () => { ShowImage = false; }));
            builder.AddComponentParameter(8, "Visible", ShowImage);
            builder.AddComponentParameter(9, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { ShowImage = value; }));
            // The template reads imageUrl at render time, so the enlarged image always matches the
            // link currently typed in the box.
            builder.AddComponentParameter(10, "BodyTemplate", (RenderFragment<IPopupElementInfo>)(context => body =>
            {
                body.OpenElement(11, "img");
                body.AddAttribute(12, "src", imageUrl);
                body.AddAttribute(13, "style", "max-width: 100%; max-height: 90%; cursor:pointer");
                body.AddAttribute(14, "class", "border border-1 border-dark");
                body.CloseElement();
            }));
            builder.CloseComponent();

            if (!busy)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "m-2 p-4 bg-dark border border-1 border-white");
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "row d-flex align-items-center justify-content-center");

                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "col-4");
                // For an empty link the preview is skipped and the column stays blank.
                if (!string.IsNullOrEmpty(imageUrl))
                {
                    builder.OpenElement(21, "img");
                    builder.AddAttribute(22, "src", imageUrl);
                    builder.AddAttribute(23, "alt", "image");
                    builder.AddAttribute(24, "class", "ms-4 img-fluid border border-1 border-white");
                    builder.AddAttribute(25, "style", "max-width:90%; cursor:pointer");
                    // The EventCallback re-renders the component after the click, which passes the
                    // new ShowImage value to the popup's Visible parameter.
                    builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowImage = true; }));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(27, "\r\n            ");

                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "col-8");
                builder.AddMarkupContent(30, "<p class=\"text-white-50\">LINK TO IMAGE:</p>\r\n                ");
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "row d-flex align-items-center justify-content-center mb-4");

                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "col-10");
                builder.OpenComponent<DxTextBox>(35);
                builder.AddComponentParameter(36, "NullText", "place url of image here:");
                builder.AddComponentParameter(37, "Text", imageUrl);
                // Each edit goes straight into imageUrl; the re-render that follows updates the
                // preview, the popup image and the button's visibility.
                builder.AddComponentParameter(38, "TextChanged", EventCallback.Factory.Create<string>(this, value => { imageUrl = value; }));
                builder.AddComponentParameter(39, "TextExpression", (Expression<Func<string>>)(() => imageUrl));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(40, "\r\n                    ");

                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "col-2");
                builder.OpenComponent<DxButton>(43);
                builder.AddComponentParameter(44, "Text", "Analyze it");
                builder.AddComponentParameter(45, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ReadImage));
                builder.AddComponentParameter(46, "RenderStyle", ButtonRenderStyle.Success);
                // Links of five characters or fewer hide the button; for example, an empty box
                // hides it and a six-character text shows it.
                builder.AddComponentParameter(47, "Visible", imageUrl.Length > 5);
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();

                builder.OpenComponent<DxMemo>(48);
                builder.AddComponentParameter(49, "Rows", memoRows);
                builder.AddComponentParameter(50, "NullText", "Result will be displayed here");
                builder.AddComponentParameter(51, "Text", OCRResult);
                builder.AddComponentParameter(52, "TextChanged", EventCallback.Factory.Create<string>(this, value => { OCRResult = value; }));
                builder.AddComponentParameter(53, "TextExpression", (Expression<Func<string>>)(() => OCRResult));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<Busy>(54);
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Runs as the button's EventCallback: ComponentBase re-renders once the task first yields,
        /// which shows the Busy component while the service is awaited, and renders again when the
        /// task completes.
        /// </summary>
        private async Task ReadImage()
        {
            busy = true;
            memoRows = 3;
            try
            {
                imageAnalysisResult = await ImageAnalysisService.GetTextFromImageUrl(imageUrl);
            }
            catch (Exception ex)
            {
                busy = false;
                // busy is cleared before the alert so that the form comes back once the handler
                // ends; by this point memoRows is already back at 3, while OCRResult keeps its old
                // text.
                await JSRuntime.InvokeVoidAsync("alert", "Error analyzing image: " + ex.Message);
                return;
            }
            // The text is a header line followed by one line for each recognized line, block by
            // block, in the order the service returns them.
            var sb = new StringBuilder("Image analysis results:").AppendLine();
            foreach (var block in imageAnalysisResult.Read.Blocks)
            {
                foreach (var line in block.Lines)
                {
                    memoRows++;
                    sb.AppendLine(line.Text);
                }
            }
            // Worked example: two blocks with 2 and 3 lines raise memoRows from 3 to 8, and the
            // subtraction below leaves 6, which is one row for the header and five for the lines.
            OCRResult = sb.ToString();
            // The header line takes a row as well.
            memoRows -= 2;
            busy = false;
        }

    }
}
