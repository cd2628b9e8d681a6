/*
 * Shows a single stored chat prompt, chosen by the numeric id in the route, with the description
 * of its chat, the prompt text and the answer in a read-only memo. OnInitializedAsync loads the
 * prompt while busy makes the render show a spinner.
 */
using DevExpress.Blazor;
using GeminiWA.Components;
using GeminiWA.Data;
using GeminiWA.Models;
using GeminiWA.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Linq.Expressions;

namespace GeminiWA.Pages
{
    [Route("/single-chat-prompt/{id:long}")]
    public class SingleChatPromptPage : ComponentBase
    {
        [Parameter] public long id { get; set; }

        [Inject]
        private IJSRuntime JSRuntime { get; set; }
        [Inject]
        private NavigationManager NavigationManager { get; set; }
        [Inject]
        private DataService DataService { get; set; }

        /// <summary>
        /// Set around the load so that the first render, which happens while the lookup is awaited,
        /// shows the spinner.
        /// </summary>
        private bool busy = false;
        private ChatPrompt chatPrompt;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!busy)
            {
                builder.OpenElement(0, "h3");
                builder.AddAttribute(1, "class", "text-light text-center");
                builder.AddContent(2, "Chat : ");
                // The null-conditional reads leave the headings showing only their labels when the
                // lookup returned null or the prompt has no chat.
                builder.AddContent(3, chatPrompt?.Chat?.Description);
                builder.CloseElement();
                builder.AddMarkupContent(4, "\r\n    ");

                builder.OpenElement(5, "h4");
                builder.AddAttribute(6, "class", "text-light text-center");
                builder.AddContent(7, "Prompt : ");
                builder.AddContent(8, chatPrompt?.Text);
                builder.CloseElement();

                builder.OpenComponent<DxMemo>(9);
                builder.AddComponentParameter(10, "ReadOnly", true);
                builder.AddComponentParameter(11, "Columns", 90);
                builder.AddComponentParameter(12, "Rows", 20);
                builder.AddComponentParameter(13, "CssClass", "text-primary");
                // A null chatPrompt gives the memo a null Text, so it renders empty.
                builder.AddComponentParameter(14, "Text", chatPrompt?.Answer);
                builder.AddComponentParameter(15, "TextChanged", EventCallback.Factory.Create<string>(this, value => { chatPrompt.Answer = value; }));
                builder.AddComponentParameter(16, "TextExpression", (Expression<Func<string>>)(() => chatPrompt.Answer));
                builder.CloseComponent();
            }
            else
            {
                builder.AddMarkupContent(17, "<div class=\"spinner-border text-light text-center mt-2\" role=\"status\"><span class=\"sr-only\">Loading...</span></div>");
            }
        }

        /// <summary>
        /// Runs once per component instance; ComponentBase renders after the await yields and again
        /// after busy is cleared.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            busy = true;
            chatPrompt = await DataService.GetChatPromptAsync(id);
            busy = false;
        }
    }
}
