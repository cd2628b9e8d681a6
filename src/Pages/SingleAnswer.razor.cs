/*
 * Shows one stored answer, picked by the GUID in the route, together with its prompt, and can play
 * the answer text through a speech popup. OnInitializedAsync loads the answer first and then looks
 * up its prompt by the answer's PromptId. Until both lookups finish, busy makes the render show a
 * spinner. After that, the page shows either the two read-only memos or a not-found alert,
 * depending on whether a prompt was loaded.
 */
using DevExpress.Blazor;
using GeminiWA.Components;
using GeminiWA.Data;
using GeminiWA.Layout;
using GeminiWA.Models;
using GeminiWA.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Linq.Expressions;

namespace GeminiWA.Pages
{
    [Route("/singleanswer/{id:guid}")]
    [Layout(typeof(OtherLayout))]
    public class SingleAnswerPage : ComponentBase
    {
        /// <summary>
        /// Bound from the route; the guid constraint means that URLs whose last segment is not a
        /// GUID never reach this page.
        /// </summary>
        [Parameter] public Guid id { get; set; }
        [Inject] private DataService dataService { get; set; }

        private bool busy = false;
        /// <summary>
        /// Becomes true only through the speaker button, and the popup's Closing and VisibleChanged
        /// callbacks set it back.
        /// </summary>
        private bool showplayer= false;
        private Answer answer;
        /// <summary>
        /// Loaded only when an answer was found, so a non-null prompt here also means answer is
        /// non-null.
        /// </summary>
        private Prompt prompt;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxPopup>(0);
            builder.AddComponentParameter(1, "CssClass", "small");
            builder.AddComponentParameter(2, "HorizontalAlignment", HorizontalAlignment.Center);
            builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Top);
            builder.AddComponentParameter(4, "HeaderCssClass", "bg-primary text-white h5 ps-5");
            builder.AddComponentParameter(5, "HeaderText", "speech");
            builder.AddComponentParameter(6, "CloseOnEscape", true);
            builder.AddComponentParameter(7, "Width", "50vw");
            builder.AddComponentParameter(8, "Closing", EventCallback.Factory.Create<PopupClosingEventArgs>(this, () => { showplayer = false; }));
            builder.AddComponentParameter(9, "Visible", showplayer);
            builder.AddComponentParameter(10, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { showplayer = value; }));
            // Cascades the answer text as a string value to the TextToSpeech component inside the
            // popup. This reads answer.Text, and the popup can only be opened from the button that
            // is drawn when a prompt, and therefore an answer, was loaded.
            builder.AddComponentParameter(11, "BodyTemplate", (RenderFragment<IPopupElementInfo>)(context => body =>
            {
                body.OpenComponent<CascadingValue<string>>(12);
                body.AddComponentParameter(13, "Value", answer.Text);
                body.AddComponentParameter(14, "ChildContent", (RenderFragment)(inner =>
                {
                    inner.OpenComponent<TextToSpeech>(15);
                    inner.CloseComponent();
                }));
                body.CloseComponent();
            }));
            builder.CloseComponent();

            if (!busy)
            {
                // Falls to the not-found alert either when no answer was found or when the prompt
                // lookup returned null.
                if (prompt != null)
                {
                    builder.OpenElement(16, "div");
                    builder.AddMarkupContent(17, "<h5 class=\"text-center text-light mt-1\">Prompt</h5>\r\n            ");
                    builder.OpenComponent<DxMemo>(18);
                    builder.AddComponentParameter(19, "ReadOnly", true);
                    builder.AddComponentParameter(20, "Rows", 3);
                    builder.AddComponentParameter(21, "Columns", 100);
                    builder.AddComponentParameter(22, "Text", prompt.Text);
                    // The memos are read-only; these callbacks would only change the in-memory
                    // objects, and nothing on this page saves them.
                    builder.AddComponentParameter(23, "TextChanged", EventCallback.Factory.Create<string>(this, value => { prompt.Text = value; }));
                    builder.AddComponentParameter(24, "TextExpression", (Expression<Func<string>>)(() => prompt.Text));
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.OpenElement(25, "div");
                    builder.AddAttribute(26, "class", "row align-items-center");

                    builder.OpenElement(27, "div");
                    builder.AddAttribute(28, "class", "col-11");
                    builder.AddMarkupContent(29, "<h4 class=\"text-center text-light mt-2\">Answer</h4>\r\n                ");
                    builder.OpenComponent<DxMemo>(30);
                    builder.AddComponentParameter(31, "ReadOnly", true);
                    builder.AddComponentParameter(32, "Rows", 20);
                    builder.AddComponentParameter(33, "Columns", 100);
                    builder.AddComponentParameter(34, "Text", answer.Text);
                    builder.AddComponentParameter(35, "TextChanged", EventCallback.Factory.Create<string>(this, value => { answer.Text = value; }));
                    builder.AddComponentParameter(36, "TextExpression", (Expression<Func<string>>)(() => answer.Text));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(37, "\r\n            ");

                    builder.OpenElement(38, "div");
                    builder.AddAttribute(39, "class", "col-1");
                    builder.OpenComponent<DxButton>(40);
                    builder.AddComponentParameter(41, "RenderStyleMode", ButtonRenderStyleMode.Outline);
                    builder.AddComponentParameter(42, "RenderStyle", ButtonRenderStyle.Dark);
                    builder.AddComponentParameter(43, "IconCssClass", "mx-1 fa fa-volume-up");
                    builder.AddComponentParameter(44, "SizeMode", SizeMode.Small);
                    // The speaker button sits in a narrow column beside the answer memo and only
                    // opens the popup; the speech itself happens inside TextToSpeech.
                    builder.AddComponentParameter(45, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showplayer = true; }));
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(46, "<div class=\"alert alert-danger\" role=\"alert\">\r\n            Answer not found\r\n        </div>");
                }
            }
            else
            {
                builder.AddMarkupContent(47, "<div class=\"spinner-border text-light\" role=\"status\"><span class=\"sr-only\">Loading...</span></div>");
            }
        }

        /// <summary>
        /// ComponentBase renders once this task first yields, so the spinner shows while the
        /// lookups are awaited, and it renders again when the task completes with busy cleared.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            busy=true;
            answer= await dataService.GetAnswerAsync(id);
            if (answer != null)
                prompt= await dataService.GetPromptAsync(answer.PromptId);
            busy = false;
        }
    }
}
