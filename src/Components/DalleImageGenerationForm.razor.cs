/*
 * Renders a form where the user picks quality, style and aspect ratio from DevExpress combo boxes,
 * types a prompt, and requests a generated image through the injected HttpClient. The first
 * image's URL and revised prompt are parsed from the response JSON and then displayed. A second
 * button posts those values as a DalleImage to a save route and, on success, raises OnSave for the
 * parent. IsBusy swaps the whole form for the DarkBusy spinner while a request runs, IsGenerated
 * gates the result section, and ErrorMessage carries both failure text and the save success text.
 * Save sends whatever URL and prompts the last generation left, so Generate must run first.
 */
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Newtonsoft.Json;
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using GeminiWA.Data;
using GeminiWA.Models;

using System.IO;

namespace GeminiWA.Components
{
    public class DalleImageGenerationForm : ComponentBase
    {
        /// <summary>
        /// Sent verbatim as the yandextoken query value on the save request; it is a compile-time
        /// constant, so changing it means rebuilding.
        /// </summary>
        private const string yandextoken = "YOUR_YANDEX_DISK_TOKEN";

        /// <summary>
        /// Folded into GeminiApiDalleGeneration at compile time, so the generation route always
        /// carries this value as its ApiKey query parameter.
        /// </summary>
        private const string BotHubApiKey = "YOUR_BOTHUB_API_KEY";

        /// <summary>
        /// Relative route that the injected HttpClient resolves against its base address; it is
        /// built by plain concatenation, so the key is not URL-encoded.
        /// </summary>
        private const string GeminiApiDalleGeneration = "api/data/generatedalleimage"+
            "?ApiKey=" + BotHubApiKey;

        /// <summary>
        /// Raised only after a save returns a success status, and only after IsBusy and
        /// ErrorMessage are already updated.
        /// </summary>
        [Parameter]
        public EventCallback OnSave { get; set; }
        /// <summary>
        /// Shown in a red-text box at the bottom whenever non-empty; a successful save also writes
        /// here, so the text is not always an error.
        /// </summary>
        private string ErrorMessage { get; set; }

        /// <summary>
        /// Filled from data[0].revised_prompt; null when the response cannot be parsed or the data
        /// array is empty.
        /// </summary>
        private string DalleRevisedPrompt { get; set; }

        private string DalleImageUrl { get; set; }

        private string DalleResponse { get; set; }

        /// <summary>
        /// Bound two-way to the prompt memo; stays null until the user types, in which case
        /// GenerateDalleImage sends a fixed default prompt instead.
        /// </summary>
        private string DallEPrompt { get; set; }
        /// <summary>
        /// While true, BuildRenderTree returns right after emitting the spinner, so none of the
        /// form or results render.
        /// </summary>
        private bool IsBusy { get; set; }
        /// <summary>
        /// Set only when the generation request succeeds; gates the image, the Save button and the
        /// prompt details.
        /// </summary>
        private bool IsGenerated { get; set; }

        /// <summary>
        /// Sequence numbers are hard-coded and must stay fixed per source position for Blazor's
        /// diffing. Each AddComboBox call consumes eight numbers (6–13, 14–21, 22–29), which is why
        /// the next element starts at 30. The outer div opened first is closed by the last
        /// CloseElement, after the optional error paragraph.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (IsBusy)
            {
                // The early return means the spinner frame is the only frame emitted in this
                // state.
                builder.OpenComponent<DarkBusy>(0);
                builder.CloseComponent();
                return;
            }

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "bg-primary p-2");
            builder.AddMarkupContent(3, "<h4 class=\"text-center text-white\">Settings</h4>");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "row m-2");
            // Each lambda pair gives the combo box a setter for ValueChanged and an expression for
            // ValueExpression, both over the same field, so selection writes straight back to it.
            AddComboBox(builder, 6, QualityList, "Quality", selectedQuality, value => selectedQuality = value, () => selectedQuality);
            AddComboBox(builder, 14, StyleList, "Style", selectedStyle, value => selectedStyle = value, () => selectedStyle);
            AddComboBox(builder, 22, AspectRatioList, "Aspect Ratio", selectedAspectRatio, value => selectedAspectRatio = value, () => selectedAspectRatio);
            builder.CloseElement();

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "mt-4 mx-2");
            builder.AddMarkupContent(32, "<h4 class=\"text-center text-white\">Prompt</h4>");
            builder.OpenComponent<DxMemo>(33);
            builder.AddComponentParameter(34, "NullText", "Enter you prompt here...");
            builder.AddComponentParameter(35, "Rows", 3);
            // Text, TextChanged and TextExpression together form the same two-way binding that
            // @bind-Text would generate.
            builder.AddComponentParameter(36, "Text", DallEPrompt);
            builder.AddComponentParameter(37, "TextChanged", EventCallback.Factory.Create<string>(this, value => DallEPrompt = value));
            builder.AddComponentParameter(38, "TextExpression", (Expression<Func<string>>)(() => DallEPrompt));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "d-flex justify-content-end");
            builder.OpenComponent<DxButton>(41);
            builder.AddComponentParameter(42, "Text", "Generate");
            // EventCallback re-renders after the handler's synchronous part and again when its
            // task completes, which is what lets the spinner appear mid-request.
            builder.AddComponentParameter(43, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateDalleImage));
            builder.AddComponentParameter(44, "CssClass", "mx-4 my-2");
            builder.CloseComponent();
            builder.CloseElement();

            if (IsGenerated)
            {
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "m-4 bg-black p-4 d-flex justify-content-center");
                builder.OpenElement(47, "img");
                builder.AddAttribute(48, "src", DalleImageUrl);
                builder.AddAttribute(49, "style", "max-width:80%; max-height:80%");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenComponent<DxButton>(50);
                builder.AddComponentParameter(51, "Text", "Save");
                builder.AddComponentParameter(52, "CssClass", "m-4");
                // The lambda returns the save Task, so EventCallback awaits it and re-renders when
                // it finishes.
                builder.AddComponentParameter(53, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveDalleImageToYandexDisk()));
                builder.CloseComponent();

                builder.OpenElement(54, "p");
                builder.AddAttribute(55, "class", "mx-4 text-white");
                builder.AddMarkupContent(56, "<strong>Image URL:</strong> ");
                builder.AddContent(57, DalleImageUrl);
                builder.CloseElement();

                builder.OpenElement(58, "p");
                builder.AddAttribute(59, "class", "mx-4 small text-white");
                builder.AddMarkupContent(60, "<strong>Revised Prompt:</strong> ");
                builder.AddContent(61, DalleRevisedPrompt);
                builder.CloseElement();
            }

            // Rendered after the results, so both generation and save messages appear beneath
            // them.
            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                builder.OpenElement(62, "p");
                builder.AddAttribute(63, "class", "bg-white text-danger m-4 p-4");
                builder.AddContent(64, ErrorMessage);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Emits a col-4 div wrapping a DxComboBox&lt;string, string&gt; and uses sequence through
        /// sequence + 7. Callers must therefore space their starting values at least eight apart;
        /// for example, a start of 14 uses 14–21. The value argument is the field's current value
        /// read at render time, while setValue and valueExpression point back at that same field.
        /// </summary>
        private void AddComboBox(RenderTreeBuilder builder, int sequence, List<string> data, string nullText, string value, Action<string> setValue, Expression<Func<string>> valueExpression)
        {
            builder.OpenElement(sequence, "div");
            builder.AddAttribute(sequence + 1, "class", "col-4");
            builder.OpenComponent<DxComboBox<string, string>>(sequence + 2);
            builder.AddComponentParameter(sequence + 3, "Data", data);
            builder.AddComponentParameter(sequence + 4, "NullText", nullText);
            builder.AddComponentParameter(sequence + 5, "Value", value);
            builder.AddComponentParameter(sequence + 6, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
            builder.AddComponentParameter(sequence + 7, "ValueExpression", valueExpression);
            builder.CloseComponent();
            builder.CloseElement();
        }


        /// <summary>
        /// Parses the body with System.Text.Json and returns data[0].revised_prompt. A null body,
        /// invalid JSON, a missing data or revised_prompt property, or a non-array data each
        /// throws; the exception is logged to the console and the method returns null, as it does
        /// for an empty array. Example: {"data":[{"url":"u","revised_prompt":"p"}]} yields "p".
        /// </summary>
        private static string ExtractRevisedPrompt(string responseString)
        {
            try
            {
                
                // The using disposes the JsonDocument at block exit; GetString has already
                // produced a separate string by then, so the returned value stays valid.
                using (JsonDocument doc = JsonDocument.Parse(responseString))
                {
                    
                    JsonElement root = doc.RootElement;

                    
                    JsonElement data = root.GetProperty("data");
                    // GetArrayLength throws if data is not a JSON array, and the catch turns that
                    // into null.
                    if (data.GetArrayLength() > 0)
                    {
                        
                        JsonElement firstImage = data[0];

                       
                        // GetProperty throws KeyNotFoundException when the property is absent;
                        // GetString returns null for a JSON null.
                        JsonElement revisedPrompt = firstImage.GetProperty("revised_prompt");

                        
                        return revisedPrompt.GetString();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error parsing JSON: " + ex.Message);
            }
            return null;
        }


        // Метод для извлечения URL изображения
        private static string ExtractImageUrl(string responseString)
        {
            // Same walk as ExtractRevisedPrompt but reads data[0].url, with the same null result
            // for every parse failure or an empty array.
            try
            {
                
                using (JsonDocument doc = JsonDocument.Parse(responseString))
                {
                    
                    JsonElement root = doc.RootElement;

                    
                    JsonElement data = root.GetProperty("data");
                    if (data.GetArrayLength() > 0)
                    {
                        
                        JsonElement firstImage = data[0];

                      
                        JsonElement imageUrl = firstImage.GetProperty("url");

                        
                        return imageUrl.GetString();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error parsing JSON: " + ex.Message);
            }
            return null;
        }


        // The injected HttpClient, whose base address is the ApiUrl setting
        [Inject] HttpClient DalleClient { get; set; }

        /// <summary>
        /// These defaults match the first entries of QualityList and StyleList, so the combo boxes
        /// open with a value already selected.
        /// </summary>
        private string selectedQuality = "standard";
        private string selectedStyle = "vivid";

        /// <summary>
        /// Sent unchanged as the request's size field; the combo box restricts it to
        /// AspectRatioList entries.
        /// </summary>
        private string selectedAspectRatio = "1024x1024";

        private string prompt = "Рембрандт ван Рейн:портрет старика";

        /// <summary>
        /// Static, so every instance of the form binds to the same list objects.
        /// </summary>
        public static List<string> QualityList { get;} = new List<string>() 
        { 
            "standard", "hd"
        };

        public static List<string> StyleList { get; } = new List<string>()      
        { 
            "vivid", "natural"
        };

        /// <summary>
        /// Width-by-height strings passed through unchanged as the size field, e.g. 1792x1024 for a
        /// landscape image.
        /// </summary>
        public static List<string> AspectRatioList { get;  } = new List<string>()
        { 
            "1024x1024", "1792x1024", "1024x1792"
        };

        // Метод для отправки запроса и получения ответа
        public async Task GenerateDalleImage()
        {

            // Clears the previous result and error first, so a failed attempt does not leave an
            // older image or message on screen.
            ErrorMessage = string.Empty;
            DalleRevisedPrompt = string.Empty;

            DalleImageUrl = string.Empty;
            IsGenerated = false;

            // Создаем тело запроса
            var requestBody = new DalleRequest
            {
                model = "dall-e-3",
                prompt = DallEPrompt ?? "Рембрандт ван Рейн:портрет старика",
                n = 1,
                size = selectedAspectRatio,
                quality = selectedQuality,
                style = selectedStyle
            };

            // Сериализуем тело запроса в JSON
            var jsonContent = new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json");

            // Set after the body is built; the spinner actually appears when the awaited POST
            // yields and the EventCallback re-renders.
            IsBusy = true;

            // Отправляем POST-запрос
            HttpResponseMessage response = await PostOrNullAsync(GeminiApiDalleGeneration, jsonContent);

            // Проверяем успешность запроса
            if (response == null || !response.IsSuccessStatusCode)
            {
                // A null response means PostOrNullAsync caught a network error or timeout. That
                // case and any non-2xx status share this one message, and IsBusy must be reset
                // here or the spinner would stay up.
                ErrorMessage = "Error generating Dalle image";
                IsBusy = false;
                return;
            }

            var responseString = await response.Content.ReadAsStringAsync();

            DalleResponse = responseString;

            // Both extractors parse the same string independently, so either can yield null
            // without affecting the other.
            DalleImageUrl = ExtractImageUrl(responseString);

            DalleRevisedPrompt = ExtractRevisedPrompt(responseString);

            // Set even when both extractors returned null, so the result section can render with
            // empty values.
            IsGenerated = true;
            IsBusy = false;

        }

        /// <summary>
        /// Posts to the route; a network error or timeout gives no response, which the callers
        /// report as a failed request.
        /// </summary>
        private async Task<HttpResponseMessage> PostOrNullAsync(string url, HttpContent content)
        {
            // Only HttpRequestException and TaskCanceledException, which HttpClient throws on
            // timeout, become a null result; any other exception propagates to the caller with
            // IsBusy still true.
            try
            {
                return await DalleClient.PostAsync(url, content);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return null;
            }
        }

        [Inject] DataService DataService { get; set; }
        /// <summary>
        /// Builds a DalleImage from the last generation's URL and revised prompt, the current
        /// prompt text and the local time, then posts it as Newtonsoft JSON to the save route with
        /// the token in the query string. DallEPrompt is still null here if the default prompt was
        /// used. On success the message and IsBusy are settled before OnSave is awaited.
        /// </summary>
        public async Task SaveDalleImageToYandexDisk()
        {
            ErrorMessage = string.Empty;

            var dalleImage = new DalleImage
            {
                Date = DateTime.Now,
                ImageUrl = DalleImageUrl,
                Prompt = DallEPrompt,
                RevisedPrompt = DalleRevisedPrompt
            };

            IsBusy = true;

            var jsonContent = new StringContent(JsonConvert.SerializeObject(dalleImage), Encoding.UTF8, "application/json");

            string url = $"api/data/savedalleimagetoyandexdisk";

            // Appended without URL-encoding, so the token must contain only characters valid in a
            // query string.
            url += $"?yandextoken={yandextoken}";

            // Отправляем POST-запрос
            HttpResponseMessage response = await PostOrNullAsync(url, jsonContent);

            // Чтение и вывод ответа
            if (response == null || !response.IsSuccessStatusCode)
            {
                // As with generation, IsBusy must be cleared before returning, or the spinner
                // would remain.
                ErrorMessage = "Error saving Dalle image to Yandex disk";
                IsBusy = false;
                return;
            }

            ErrorMessage = "Success! Dalle image saved to Yandex disk";
            IsBusy = false;

            // If the parent bound no delegate, InvokeAsync completes without doing anything.
            await OnSave.InvokeAsync();

        }

        /// <summary>
        /// Newtonsoft writes these lowercase property names as the JSON keys; GenerateDalleImage
        /// sets every property, overriding these initializers.
        /// </summary>
        public class DalleRequest
        {
            public string model { get; set; } = "dall-e-3";
            public string prompt { get; set; } = "Рембрандт ван Рейн:портрет старика";
            public int n { get; set; } = 1;
            public string size { get; set; } = "1024x1024";
            public string quality { get; set; } = "standard";
            public string style { get; set; } = "vivid";
        }
    }
}
