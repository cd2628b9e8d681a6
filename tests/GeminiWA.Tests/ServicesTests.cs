/*
 * Drives the pages that ask language models, generate pictures and show the gallery, against
 * endpoints the StandIn server provides. The replies echo the question, model, size or message
 * count, so a test can check what was sent. Several tests set Offline around a click, which makes
 * the app's HttpClient throw as a browser fetch does without a network. They then check the page's
 * error text before trying again with the network back.
 */
using Newtonsoft.Json.Linq;

namespace GeminiWA.Tests
{
    /// <summary>
    /// Answers from Gemini, Azure OpenAI and BotHub, and the DALL-E gallery.
    /// </summary>
    public class ServicesTests : AppTest
    {
        /// <summary>
        /// Generates a picture on the stand-in and returns its address.
        /// </summary>
        private static async Task<string> GeneratedImageUrl(string size)
        {
            // The request goes straight to the server rather than through the app, and the
            // picture's address is read from data[0].url in the reply.
            var response = await StandIn.Client().PostAsync("api/data/generatedalleimage?ApiKey=key",
                new StringContent($"{{\"prompt\":\"a lighthouse\",\"size\":\"{size}\"}}", System.Text.Encoding.UTF8, "application/json"));
            return (string)JObject.Parse(await response.Content.ReadAsStringAsync())["data"]![0]!["url"]!;
        }

        [Fact]
        public void FastQAAnswersAQuestionAndAlertsOnAnEmptyOne()
        {
            SignIn("vip@example.com", "Vip123!");
            var app = Open("/fastqa");

            // With the question box empty the page raises an alert and sends nothing.
            Click(app, "Get Answer");
            app.WaitForAssertion(() => Assert.Equal(new object[] { "Question cannot be empty." }, JSInterop.VerifyInvoke("alert").Arguments));

            Fire(app, () => app.FindAll("textarea")[0].Input("What is the capital of France?"));
            Click(app, "Get Answer");
            app.WaitForAssertion(() => Assert.Contains("You asked: \"What is the capital of France?\"", app.FindAll("textarea")[1].GetAttribute("value")));
        }

        [Fact]
        public void FastChatSendsTheWholeConversation()
        {
            SignIn("vip@example.com", "Vip123!");
            var app = Open("/fastchat");

            foreach (var question in new[] { "First question", "Second question" })
            {
                Fire(app, () => app.Find("textarea[placeholder='Type your question here...']").Input(question));
                // The ask button is the one with the fa-question icon.
                Fire(app, () => app.FindAll("button").First(b => b.QuerySelector(".fa-question") != null).Click());
                app.WaitForAssertion(() => Assert.Contains($"\"{question}\"", app.FindAll("textarea")[1].GetAttribute("value")));
            }

            // The second request held three messages: the first question, its answer and the
            // second question. The third textarea keeps the conversation log with "You:" lines.
            Assert.Contains("held 3 message(s)", app.FindAll("textarea")[1].GetAttribute("value"));
            Assert.Contains("You:\nFirst question", app.FindAll("textarea")[2].GetAttribute("value"));
        }

        [Fact]
        public async Task ImagesAnswersAQuestionAboutThePicture()
        {
            // The picture is generated at 1792x1024, the size the answer must quote back.
            var url = await GeneratedImageUrl("1792x1024");
            SignIn("vip@example.com", "Vip123!");
            var app = Open("/images");

            Fire(app, () => app.Find("input[type=text]").Input(url));
            Click(app, "Make question");
            Fire(app, () => app.Find(".modal-body input[type=text]").Input("What is in the picture?"));
            // Offline, the picture can't be fetched and the page shows its own error text. The
            // question modal is then opened again for the retry.
            Offline = true;
            Click(app, "Get Answer");
            app.WaitForAssertion(() => Assert.Equal("Error: the image could not be loaded", app.Find("textarea").GetAttribute("value")));
            Offline = false;
            Click(app, "Make question");
            Fire(app, () => app.Find(".modal-body input[type=text]").Input("What is in the picture?"));
            Click(app, "Get Answer");

            // The answer names the picture's size, which shows the picture itself reached the
            // model.
            app.WaitForAssertion(() => Assert.Contains("1792x1024 pixels", app.Find("textarea").GetAttribute("value")));
            Assert.Contains("What is in the picture?", app.Find("textarea").GetAttribute("value"));
        }

        [Fact]
        public void AzurePromptAnswersWithTheChosenModelAndTemperature()
        {
            SignIn("admin@example.com", "Admin123!");
            var app = Open("/AzurePromptPage");
            // The page shows its form at once and renders again when the key and endpoint are in.
            app.WaitForAssertion(() => Assert.True(app.FindComponent<GeminiWA.Pages.AzurePromptPage>().RenderCount >= 2));

            // Value 2 in the first select and value 3 in the third select give the model and
            // temperature that the reply echoes as my-gpt-4o and 0.3.
            Fire(app, () => app.FindAll("select")[0].Change("2"));
            Fire(app, () => app.FindAll("select")[2].Change("3"));
            Fire(app, () => app.FindAll("input[type=text]")[1].Input("Tell me a joke"));
            Click(app, "Get Answer");

            app.WaitForAssertion(() => Assert.StartsWith("[my-gpt-4o] You asked: \"Tell me a joke\"", app.Find("textarea").GetAttribute("value")));
            Assert.Contains("temperature 0.3", app.Find("textarea").GetAttribute("value"));
            // The reply also repeats the system prompt the page sends.
            Assert.Contains("Ты полезный помощник", app.Find("textarea").GetAttribute("value"));
        }

        [Fact]
        public void BotHubAnswersAndAsksForAPromptFirst()
        {
            SignIn("admin@example.com", "Admin123!");
            var app = Open("/BotHubAnswer");

            // Without a prompt the page writes a hint into the answer box instead of calling the
            // service.
            Click(app, "Get Answer");
            app.WaitForAssertion(() => Assert.Equal("Please type your prompt first", app.FindAll("textarea")[2].GetAttribute("value")));

            Fire(app, () => app.FindAll("textarea")[1].Input("What is BotHub?"));
            Click(app, "Get Answer");
            app.WaitForAssertion(() => Assert.StartsWith("[gpt-4o-mini] You asked: \"What is BotHub?\"", app.FindAll("textarea")[2].GetAttribute("value")));
        }

        [Fact]
        public async Task GalleryGeneratesSavesAndShowsAPicture()
        {
            SignIn("admin@example.com", "Admin123!");
            // The count is taken first, so the picture saved by this test can be counted
            // afterwards.
            var before = (await Data.GetDalleImagesAsync()).Count;
            var app = Open("/gallery");

            Click(app, "Generate Image");
            // An empty prompt fails generation and shows the error on the page.
            Fire(app, () => app.Find(".modal-body textarea").Input(""));
            Click(app, "Generate");
            app.WaitForAssertion(() => Assert.Contains("Error generating Dalle image", app.Markup));

            Fire(app, () => app.Find(".modal-body textarea").Input("A red fox"));
            // Value 2 in the third select is the size that comes back as 1024x1792.
            Fire(app, () => app.FindAll(".modal-body select")[2].Change("2"));
            Offline = true;
            Click(app, "Generate");
            app.WaitForAssertion(() => Assert.Contains("Error generating Dalle image", app.Find(".modal-body").TextContent));
            Offline = false;
            Click(app, "Generate");
            // The generated picture is shown through the app's own api/data/dalleimage/ address.
            app.WaitForAssertion(() => Assert.Contains("api/data/dalleimage/", app.Find(".modal-body img").GetAttribute("src")));
            Assert.Contains("1024x1792, showing: A red fox", app.Find(".modal-body").TextContent);

            // Saving offline fails with its message; back online, the saved picture adds one image
            // to the gallery.
            Offline = true;
            Click(app, "Save");
            app.WaitForAssertion(() => Assert.Contains("Error saving Dalle image to Yandex disk", app.Find(".modal-body").TextContent));
            Offline = false;
            Click(app, "Save");
            app.WaitForAssertion(() => Assert.Equal(before + 1, app.FindAll(".image-container img").Count));
            // Clicking the first gallery picture opens it in the modal as a base64 PNG data URL,
            // headed by its prompt.
            Fire(app, () => app.FindAll(".image-container img")[0].Click());
            app.WaitForAssertion(() => Assert.StartsWith("data:image/png;base64,iVBOR", app.Find(".modal-body img").GetAttribute("src")));
            Assert.Contains("A red fox", app.Find(".modal-body h5").TextContent);
        }
    }
}
