/*
 * Gives admin-role users two speech tools at /speech. The first is an editable text box whose
 * Speak button opens a popup holding a TextToSpeech component. The second is a Say button that
 * opens a popup holding a SpeechRecognizer. The text reaches TextToSpeech through a cascading
 * string value, and recognized speech comes back through ShowRecognizedText, which stores it for
 * the second memo and closes the listening popup. Popup visibility lives in the IsListening and
 * showplayer flags, which the buttons set and the popups' own close events clear. While busy is
 * true, a Busy indicator replaces the controls, but both popups are still rendered.
 */
using System.Text;
using GeminiWA.Components;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;

namespace GeminiWA.Pages
{
    [Authorize(Roles = "admin")]
    [Route("/speech")]
    public class TextToSpeechPage : ComponentBase
    {
        [Inject] private IJSRuntime JSRuntime { get; set; }
        [Inject] private HttpClient Http { get; set; }

        /// <summary>
        /// When true, the memos and buttons are replaced by the Busy component.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Drives the recognizer popup: the Say button sets it, and closing the popup or receiving
        /// text clears it.
        /// </summary>
        private bool IsListening;
        /// <summary>
        /// Drives the player popup; the Speak button sets it.
        /// </summary>
        private bool showplayer;

        /// <summary>
        /// Default text for the first memo; edits replace it, and the player popup receives
        /// whatever it holds at render time.
        /// </summary>
        private string TextForAudio = "Однажды в суровую зимнюю пору сижу за решеткой в темнице сырой";
        private StringBuilder audioData = new();

        /// <summary>
        /// Null until speech is recognized or text is typed into the second memo.
        /// </summary>
        private string RecognizedText;
        /// <summary>
        /// Stores the text and clears IsListening together, then requests a render so the memo
        /// fills and the popup hides.
        /// </summary>
        private async Task ShowRecognizedText(string text)
        {
            RecognizedText = text;
            IsListening = false;
            StateHasChanged();
        }

        /// <summary>
        /// Both popups are emitted before the busy check, so busy chooses only between the controls
        /// and the Busy indicator.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxPopup>(0);
            builder.AddAttribute(1, "CssClass", "small");
            builder.AddAttribute(2, "HorizontalAlignment", HorizontalAlignment.Center);
            builder.AddAttribute(3, "VerticalAlignment", VerticalAlignment.Top);
            builder.AddAttribute(4, "HeaderCssClass", "bg-primary text-white h5 ps-5");
            builder.AddAttribute(5, "HeaderText", "Recording...");
            builder.AddAttribute(6, "CloseOnEscape", true);
            builder.AddAttribute(7, "Width", "80vw");
            // Closing fires for Escape and the close button, so resetting the flag here keeps
            // Visible false on the next render instead of reopening the popup.
            builder.AddAttribute(8, "Closing", EventCallback.Factory.Create<PopupClosingEventArgs>(this, () => { IsListening = false; }));
            // Visible and VisibleChanged form a two-way binding to IsListening.
            builder.AddAttribute(9, "Visible", IsListening);
            builder.AddAttribute(10, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { IsListening = value; }));
            builder.AddAttribute(11, "BodyTemplate", (RenderFragment<IPopupElementInfo>)(context => body =>
            {
                body.OpenComponent<SpeechRecognizer>(12);
                // With this component as receiver, the page re-renders after ShowRecognizedText
                // completes.
                body.AddAttribute(13, "OnRecognizedText", EventCallback.Factory.Create<string>(this, ShowRecognizedText));
                body.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<DxPopup>(15);
            builder.AddAttribute(16, "CssClass", "small");
            builder.AddAttribute(17, "HorizontalAlignment", HorizontalAlignment.Center);
            builder.AddAttribute(18, "VerticalAlignment", VerticalAlignment.Top);
            builder.AddAttribute(19, "HeaderCssClass", "bg-primary text-white h5 ps-5");
            builder.AddAttribute(20, "HeaderText", "Speech:");
            builder.AddAttribute(21, "CloseOnEscape", true);
            builder.AddAttribute(22, "Width", "50vw");
            builder.AddAttribute(23, "Closing", EventCallback.Factory.Create<PopupClosingEventArgs>(this, () => { showplayer = false; }));
            builder.AddAttribute(24, "Visible", showplayer);
            builder.AddAttribute(25, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { showplayer = value; }));
            builder.AddAttribute(26, "BodyTemplate", (RenderFragment<IPopupElementInfo>)(context => body =>
            {
                // An unnamed CascadingValue matches by type, so a string cascading parameter in
                // TextToSpeech receives TextForAudio, and memo edits flow down on the next render.
                body.OpenComponent<CascadingValue<string>>(27);
                body.AddAttribute(28, "Value", TextForAudio);
                body.AddAttribute(29, "ChildContent", (RenderFragment)(inner =>
                {
                    inner.OpenComponent<TextToSpeech>(30);
                    inner.CloseComponent();
                }));
                body.CloseComponent();
            }));
            builder.CloseComponent();

            // The early return keeps the Busy indicator from rendering alongside the controls.
            if (!busy)
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "row align-items-center mb-2");
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "col-11");
                builder.OpenComponent<DxMemo>(37);
                builder.AddAttribute(38, "Text", TextForAudio);
                // Writes each edit into TextForAudio, which the player popup cascades.
                builder.AddAttribute(39, "TextChanged", EventCallback.Factory.Create<string>(this, value => { TextForAudio = value; }));
                builder.AddAttribute(40, "TextExpression", (Expression<Func<string>>)(() => TextForAudio));
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "col-1");
                builder.OpenComponent<DxButton>(45);
                builder.AddAttribute(46, "Text", "Speak");
                builder.AddAttribute(47, "RenderStyle", ButtonRenderStyle.Info);
                builder.AddAttribute(48, "IconCssClass", "mx-1 fa fa-play");
                builder.AddAttribute(49, "SizeMode", SizeMode.Small);
                // Opens the player popup, where TextToSpeech gets the memo's current text.
                builder.AddAttribute(50, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showplayer = true; }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "row align-items-center");
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "col-1");
                builder.OpenComponent<DxButton>(57);
                builder.AddAttribute(58, "Text", "Say");
                builder.AddAttribute(59, "RenderStyle", ButtonRenderStyle.Primary);
                builder.AddAttribute(60, "SizeMode", SizeMode.Small);
                // Opens the recognizer popup, which reports back through ShowRecognizedText.
                builder.AddAttribute(61, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => { IsListening = true; }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenElement(63, "div");
                builder.AddAttribute(64, "class", "col-11");
                builder.OpenComponent<DxMemo>(66);
                builder.AddAttribute(67, "Text", RecognizedText);
                // The recognized text stays editable; edits overwrite RecognizedText directly.
                builder.AddAttribute(68, "TextChanged", EventCallback.Factory.Create<string>(this, value => { RecognizedText = value; }));
                builder.AddAttribute(69, "TextExpression", (Expression<Func<string>>)(() => RecognizedText));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            builder.OpenComponent<Busy>(70);
            builder.CloseComponent();
        }
    }
}
