/*
 * Renders an authorized page where a user enters an image link, previews it, writes a question
 * about it and gets a text answer back from a data service that calls the Google API with the
 * user's stored key. On start the page reads the user's claims and loads that key. Three popups
 * share the page's fields: a full-size image view, a question box whose button triggers the
 * request, and a speech player that receives the answer. Boolean fields drive which popup is
 * visible and whether a busy indicator replaces the main layout while a request is pending.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Linq.Expressions;
using System.Security.Claims;
using GeminiWA.Data;
using DevExpress.Blazor;
using GeminiWA.Components;

namespace GeminiWA.Pages
{
    /// <summary>
    /// Only signed-in users in the "vipuser" role can reach this component at the "/images" route.
    /// </summary>
    [Authorize(Roles = "vipuser")]
    [Route("/images")]
    public class ImagesPage : ComponentBase
    {
        [Inject] private NavigationManager NavigationManager { get; set; } = default!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
        [Inject] private DataService DataService { get; set; } = default!;

        [CascadingParameter] protected Task<AuthenticationState>? AuthState { get; set; }

        /// <summary>
        /// Filled once in OnInitializedAsync and then passed with every answer request, so a
        /// request made before loading finishes would carry an empty key.
        /// </summary>
        private string ApiKey = string.Empty;
        private string userId = string.Empty;
        private string QuestionToGoogleApi = string.Empty;
        private string GoogleAnswer = string.Empty;
        /// <summary>
        /// While true, the render skips the main layout and shows the Busy component, but the three
        /// popups are still emitted.
        /// </summary>
        private bool busy = false;
        /// <summary>
        /// Starts non-empty, so on first render the preview image shows and the "Make question"
        /// button is visible, since the link is longer than five characters.
        /// </summary>
        private string imageUrl = "https://images2.imgbox.com/74/a3/IgIVU5D1_o.png";
        private string imageCapture = "";
        private bool ShowImage = false;
        private bool ShowQuestion = false;
        /// <summary>
        /// Controls the speech popup; the speaker button sets it, and the popup's Closing and
        /// VisibleChanged callbacks clear it.
        /// </summary>
        private bool showplayer = false;

        /// <summary>
        /// Sequence numbers passed to the builder identify each frame for diffing and must stay
        /// constant literals. Each body template numbers frames in its own builder.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Wraps TextToSpeech in a CascadingValue<string> so the current answer text flows to
            // it as a cascaded string each time the popup body renders.
            RenderFragment<IPopupElementInfo> speechBody = context => bodyBuilder =>
            {
                bodyBuilder.OpenComponent<CascadingValue<string>>(12);
                bodyBuilder.AddComponentParameter(13, "Value", GoogleAnswer);
                bodyBuilder.AddComponentParameter(14, "ChildContent", (RenderFragment)(innerBuilder =>
                {
                    innerBuilder.OpenComponent<TextToSpeech>(15);
                    innerBuilder.CloseComponent();
                }));
                bodyBuilder.CloseComponent();
            };

            builder.OpenComponent<DxPopup>(0);
            builder.AddComponentParameter(1, "CssClass", "small");
            builder.AddComponentParameter(2, "HorizontalAlignment", HorizontalAlignment.Center);
            builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Top);
            builder.AddComponentParameter(4, "HeaderCssClass", "bg-primary text-white h5 ps-5");
            builder.AddComponentParameter(5, "HeaderText", "Speech:");
            builder.AddComponentParameter(6, "CloseOnEscape", true);
            builder.AddComponentParameter(7, "Width", "50vw");
            // Both Closing and VisibleChanged reset the flag, so closing with Escape or the close
            // control keeps the field in step with the popup's own state.
            builder.AddComponentParameter(8, "Closing", EventCallback.Factory.Create<PopupClosingEventArgs>(this, () => { showplayer = false; }));
            builder.AddComponentParameter(9, "Visible", showplayer);
            builder.AddComponentParameter(10, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { showplayer = value; }));
            builder.AddAttribute(11, "BodyTemplate", speechBody);
            builder.CloseComponent();
            builder.AddMarkupContent(16, "\r\n\r\n");

            // Two-way binds the question text and shows the request button only once the question
            // has more than five characters, e.g. a six-character question shows it.
            RenderFragment<IPopupElementInfo> questionBody = context => bodyBuilder =>
            {
                bodyBuilder.OpenElement(28, "div");
                bodyBuilder.OpenComponent<DxTextBox>(29);
                bodyBuilder.AddComponentParameter(30, "NullText", "Enter the question to Google API here");
                bodyBuilder.AddComponentParameter(31, "CssClass", "m-2");
                bodyBuilder.AddComponentParameter(32, "Text", QuestionToGoogleApi);
                bodyBuilder.AddComponentParameter(33, "TextChanged", EventCallback.Factory.Create<string>(this, value => { QuestionToGoogleApi = value; }));
                bodyBuilder.AddComponentParameter(34, "TextExpression", (Expression<Func<string>>)(() => QuestionToGoogleApi));
                bodyBuilder.CloseComponent();
                bodyBuilder.CloseElement();
                bodyBuilder.AddMarkupContent(35, "\r\n        ");
                bodyBuilder.OpenElement(36, "div");
                bodyBuilder.AddAttribute(37, "class", "d-flex justify-content-center align-items-center");
                bodyBuilder.OpenComponent<DxButton>(38);
                bodyBuilder.AddComponentParameter(39, "Text", "Get Answer");
                // The answer is cleared before the call so stale text isn't shown if the request
                // is slow or returns nothing.
                bodyBuilder.AddComponentParameter(40, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                {
                    GoogleAnswer = string.Empty;
                    await GetGoogleAnswer();
                }));
                bodyBuilder.AddComponentParameter(41, "RenderStyle", ButtonRenderStyle.Success);
                bodyBuilder.AddComponentParameter(42, "Visible", QuestionToGoogleApi.Length > 5);
                bodyBuilder.AddComponentParameter(43, "CssClass", "my-4");
                bodyBuilder.CloseComponent();
                bodyBuilder.CloseElement();
            };

            builder.OpenComponent<DxPopup>(17);
            builder.AddComponentParameter(18, "HorizontalAlignment", HorizontalAlignment.Center);
            builder.AddComponentParameter(19, "VerticalAlignment", VerticalAlignment.Center);
            builder.AddComponentParameter(20, "HeaderCssClass", "bg-primary text-white h5 ps-5 text-center");
            builder.AddComponentParameter(21, "HeaderText", "Question for Google API");
            builder.AddComponentParameter(22, "CloseOnEscape", true);
            builder.AddComponentParameter(23, "Width", "75vw");
            builder.AddComponentParameter(24, "Closing", EventCallback.Factory.Create<PopupClosingEventArgs>(this, () => { ShowQuestion = false; }));
            builder.AddComponentParameter(25, "Visible", ShowQuestion);
            builder.AddComponentParameter(26, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { ShowQuestion = value; }));
            builder.AddAttribute(27, "BodyTemplate", questionBody);
            builder.CloseComponent();
            builder.AddMarkupContent(44, "\r\n\r\n");

            // Shows the same link as the thumbnail, scaled to fit the popup width.
            RenderFragment<IPopupElementInfo> imageBody = context => bodyBuilder =>
            {
                bodyBuilder.OpenElement(56, "img");
                bodyBuilder.AddAttribute(57, "src", imageUrl);
                bodyBuilder.AddAttribute(58, "style", "max-width: 100%; max-height: 90%; cursor:pointer");
                bodyBuilder.AddAttribute(59, "class", "border border-1 border-dark");
                bodyBuilder.CloseElement();
            };

            builder.OpenComponent<DxPopup>(45);
            builder.AddComponentParameter(46, "HorizontalAlignment", HorizontalAlignment.Center);
            builder.AddComponentParameter(47, "VerticalAlignment", VerticalAlignment.Top);
            builder.AddComponentParameter(48, "HeaderCssClass", "bg-primary text-white h5 ps-5 text-center");
            builder.AddComponentParameter(49, "HeaderText", "Image");
            builder.AddComponentParameter(50, "CloseOnEscape", true);
            builder.AddComponentParameter(51, "Width", "75vw");
            builder.AddComponentParameter(52, "Closing", EventCallback.Factory.Create<PopupClosingEventArgs>(this, () => { ShowImage = false; }));
            builder.AddComponentParameter(53, "Visible", ShowImage);
            builder.AddComponentParameter(54, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { ShowImage = value; }));
            builder.AddAttribute(55, "BodyTemplate", imageBody);
            builder.CloseComponent();

            // Returning here skips every element below, so the answer memo and link box are absent
            // until busy turns false again.
            if (busy)
            {
                builder.OpenComponent<Busy>(112);
                builder.CloseComponent();
                return;
            }

            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "m-2 p-4 bg-dark border border-1 border-white");
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "row d-flex align-items-center justify-content-center");
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "col-4");
            // With an empty link no img element is emitted, which also removes the click target
            // that opens the image popup.
            if (!string.IsNullOrEmpty(imageUrl))
            {
                builder.OpenElement(66, "img");
                builder.AddAttribute(67, "src", imageUrl);
                builder.AddAttribute(68, "alt", "image");
                builder.AddAttribute(69, "class", "ms-4 img-fluid border border-1 border-white");
                builder.AddAttribute(70, "style", "max-width:90%; cursor:pointer");
                // Clicking the thumbnail opens the image popup with the same link shown larger.
                builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowImage = true; }));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(72, "\r\n            ");
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "col-8");
            builder.AddMarkupContent(75, "<p class=\"text-white-50\">LINK TO IMAGE:</p>\r\n                ");
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "row d-flex align-items-center justify-content-center mb-4");
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "col-10");
            builder.OpenComponent<DxTextBox>(80);
            builder.AddComponentParameter(81, "NullText", "place url of image here:");
            builder.AddComponentParameter(82, "Text", imageUrl);
            // Editing the link updates imageUrl directly, so the thumbnail, popup image and the
            // next request all use the new value on the next render.
            builder.AddComponentParameter(83, "TextChanged", EventCallback.Factory.Create<string>(this, value => { imageUrl = value; }));
            builder.AddComponentParameter(84, "TextExpression", (Expression<Func<string>>)(() => imageUrl));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(85, "\r\n                    ");
            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "col-2");
            builder.OpenComponent<DxButton>(88);
            builder.AddComponentParameter(89, "Text", "Make question");
            // Clears any earlier question before opening the question popup, so the Get Answer
            // button starts hidden until more than five characters are typed.
            builder.AddComponentParameter(90, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                QuestionToGoogleApi = string.Empty;
                ShowQuestion = true;
            }));
            builder.AddComponentParameter(91, "RenderStyle", ButtonRenderStyle.Primary);
            builder.AddComponentParameter(92, "Visible", imageUrl.Length > 5);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Sizes the memo to the answer's line count plus three, capped at 30. An empty answer
            // splits into one element, giving 4 rows; a 10-line answer gives 13; a 40-line answer
            // gives 30.
            int rows = Math.Min(30, GoogleAnswer.Split('\n', StringSplitOptions.None).Length + 3);
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "row d-flex align-items-center justify-content-center mt-2");
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "col-11");
            builder.OpenComponent<DxMemo>(97);
            builder.AddComponentParameter(98, "Rows", rows);
            builder.AddComponentParameter(99, "NullText", "Google Answer will be displayed here");
            builder.AddComponentParameter(100, "CssClass", "mt-2");
            builder.AddComponentParameter(101, "Text", GoogleAnswer);
            // The memo is two-way bound, so user edits change GoogleAnswer and thus the text later
            // handed to the speech popup.
            builder.AddComponentParameter(102, "TextChanged", EventCallback.Factory.Create<string>(this, value => { GoogleAnswer = value; }));
            builder.AddComponentParameter(103, "TextExpression", (Expression<Func<string>>)(() => GoogleAnswer));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(104, "\r\n\r\n\r\n                ");
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "col-1");
            // The speaker button appears only for answers longer than five characters and opens
            // the speech popup.
            if (GoogleAnswer.Length > 5)
            {
                builder.OpenComponent<DxButton>(107);
                builder.AddComponentParameter(108, "RenderStyle", ButtonRenderStyle.Primary);
                builder.AddComponentParameter(109, "IconCssClass", "mx-1 fa fa-volume-up");
                builder.AddComponentParameter(110, "SizeMode", SizeMode.Small);
                builder.AddComponentParameter(111, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showplayer = true; }));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Setting busy before the awaited key lookup lets the first render, which happens when
        /// this method yields at the await, show the Busy component instead of the form.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Waits for the cascaded authentication state and reads the "UserId" claim, which keys
            // the API key lookup.
            var user = ( await AuthState ).User;
            userId = user.FindFirstValue("UserId");
            busy = true;
            ApiKey = await DataService.GetUserApiKey(userId);
            busy = false;
        }


        /// <summary>
        /// Runs from the Get Answer button's EventCallback, which re-renders after the method
        /// yields and again after it completes. The closed question popup and Busy indicator
        /// therefore show during the request, and the answer or an empty form shows afterwards.
        /// </summary>
        private async Task GetGoogleAnswer()
        {
            // Hides the question popup first so that, once the request ends, the user sees the
            // answer memo rather than the question box.
            ShowQuestion = false;
            busy = true;
            // Sends the current link, question and stored key. The returned string replaces the
            // memo text and sets whether the speaker button appears.
            GoogleAnswer = await DataService.GetAnswerForImageFromGoogleApi(imageUrl, QuestionToGoogleApi, ApiKey);
            busy = false;
        }

        private async Task GetCapture()
        {
            busy = true;
            busy = false;
        }
    }
}
