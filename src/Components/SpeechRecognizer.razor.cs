/*
 * Lets the user dictate text through JavaScript. Start switches the view to a listening prompt and
 * calls the startRecording function with a DotNetObjectReference to this component. The script
 * calls back ShowBusy while it processes the audio and ProcessResponse with the recognized text.
 * That text lands in an editable memo, and the Ok button, shown only when the text is non-empty,
 * hands it to the parent through OnRecognizedText. Render states are checked in order: busy, not
 * listening, listening. The reference is created on first render and released in Dispose.
 */
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using GeminiWA.Data;
using GeminiWA.Models;
using System.Net.Http;
using static System.Net.Mime.MediaTypeNames;
using System.IO;

namespace GeminiWA.Components
{
    public class SpeechRecognizer : ComponentBase, IDisposable
    {
        /// <summary>
        /// Receives the memo's current text, including any edits the user made after recognition.
        /// </summary>
        [Parameter]
        public EventCallback<string> OnRecognizedText { get; set; }

        [Inject] IJSRuntime JSRuntime { get; set; }

        /// <summary>
        /// Handed to JavaScript so it can call the JSInvokable methods; it is null until the first
        /// render has completed.
        /// </summary>
        private DotNetObjectReference<SpeechRecognizer>? _objectReference;
        /// <summary>
        /// Checked before IsListening, so the processing view wins even while listening is still
        /// true.
        /// </summary>
        private bool busy = false;

        private bool IsListening { get; set; } = false;
        private string? RecognizedText { get; set; } 

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (busy)
            {
                builder.OpenComponent<Busy>(0);
                builder.CloseComponent();
                builder.AddMarkupContent(1, "<p class=\"text-center my-3\">Process data...</p>");
                return;
            }

            if (!IsListening)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "row d-flex align-items-center my-3 mx-3");

                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "col-2");
                builder.OpenComponent<DxButton>(6);
                builder.AddComponentParameter(7, "Text", "Start");
                builder.AddComponentParameter(8, "RenderStyle", ButtonRenderStyle.Danger);
                builder.AddComponentParameter(9, "IconCssClass", "mx-1 fa fa-microphone");
                builder.AddComponentParameter(10, "SizeMode", SizeMode.Small);
                builder.AddComponentParameter(11, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, StartRecording));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "col-9");
                builder.OpenComponent<DxMemo>(14);
                builder.AddComponentParameter(15, "Text", RecognizedText);
                builder.AddComponentParameter(16, "TextChanged", EventCallback.Factory.Create<string>(this, value => RecognizedText = value));
                builder.AddComponentParameter(17, "TextExpression", (Expression<Func<string>>)(() => RecognizedText));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "col-1");
                if (!string.IsNullOrEmpty(RecognizedText))
                {
                    builder.OpenComponent<DxButton>(20);
                    builder.AddComponentParameter(21, "Text", "Ok");
                    builder.AddComponentParameter(22, "RenderStyle", ButtonRenderStyle.Success);
                    builder.AddComponentParameter(23, "SizeMode", SizeMode.Small);
                    // The lambda reads RecognizedText at click time, so the parent receives the
                    // text as edited in the memo.
                    builder.AddComponentParameter(24, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRecognizedText.InvokeAsync(RecognizedText)));
                    builder.CloseComponent();
                }
                builder.CloseElement();

                builder.CloseElement();
                return;
            }

            // Reached only when busy is false and IsListening is true.
            builder.AddMarkupContent(25, "<p class=\"text-center my-3\">Say anything...</p>");
        }

        /// <summary>
        /// The reference is created here rather than during initialization, so a Start click before
        /// the first render completes would pass null to JavaScript.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                _objectReference = DotNetObjectReference.Create(this);
            }
        }

        /// <summary>
        /// StateHasChanged runs before the interop await so the listening prompt replaces the Start
        /// button at once, instead of after the JavaScript promise settles.
        /// </summary>
        private async Task StartRecording()
        {
            IsListening = true;
            StateHasChanged();

            await JSRuntime.InvokeVoidAsync("startRecording", _objectReference);
        }

        /// <summary>
        /// Called from JavaScript, outside Blazor's event pipeline, so no automatic re-render
        /// follows; the explicit StateHasChanged is what shows the processing view.
        /// </summary>
        [JSInvokable]
        public async Task ShowBusy()
        {
            busy = true;
            StateHasChanged();
        }

        [JSInvokable]
        public async Task ProcessResponse(string response)
        {
            RecognizedText = response;
            busy = false;
            IsListening= false;
            StateHasChanged();
        }

        /// <summary>
        /// After disposal, JavaScript calls through the reference fail instead of reaching a
        /// removed component.
        /// </summary>
        public void Dispose()
        {
            _objectReference?.Dispose();
        }
    }
}
