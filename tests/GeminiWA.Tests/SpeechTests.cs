/*
 * Tests text to speech and dictation on the speech page, the prompts grid, fast chat and the
 * BotHub page. JavaScript runs in loose mode, so recording and audio calls are only recorded, and
 * the tests read their arguments back. Dictate does the browser's part of recording: it posts
 * synthesized WAV to the server's recognize endpoint and passes the text to the SpeechRecognizer
 * component.
 */
using System.Net.Http.Json;
using GeminiWA.Components;
using GeminiWA.Models;

namespace GeminiWA.Tests
{
    /// <summary>
    /// Text to speech and speech recognition.
    /// </summary>
    public class SpeechTests : AppTest
    {
        /// <summary>
        /// Does what the JS startRecording does once Start is pressed: posts spoken WAV audio to the
        /// speech service and hands the text to the recognizer; then presses Ok.
        /// </summary>
        private async Task<string> Dictate(IRenderedComponent<App> app, string words)
        {
            // Start has to be pressed first, because it calls startRecording with a
            // DotNetObjectReference to the recognizer.
            Click(app, "Start");
            Assert.IsType<Microsoft.JSInterop.DotNetObjectReference<SpeechRecognizer>>(JSInterop.VerifyInvoke("startRecording").Arguments[0]);
            // The words are synthesized on the server and the audio is sent back for recognition,
            // so the text goes through both speech endpoints.
            var speech = await StandIn.Client().PostAsJsonAsync("api/speech/synthesize", new { Text = words, Voice = "en-US-AndrewMultilingualNeural" });
            var heard = await StandIn.Client().PostAsync("api/speech/recognize", new ByteArrayContent(await speech.Content.ReadAsByteArrayAsync()));
            var text = await heard.Content.ReadAsStringAsync();
            var recognizer = app.FindComponent<SpeechRecognizer>();
            // Both calls run inside the renderer through InvokeAsync, with ShowBusy before
            // ProcessResponse.
            await recognizer.InvokeAsync(() => recognizer.Instance.ShowBusy());
            await recognizer.InvokeAsync(() => recognizer.Instance.ProcessResponse(text));
            // Ok hands the heard text to the page and closes the recognizer's modal.
            Click(app, "Ok");
            return text;
        }

        [Fact]
        public async Task SpeechPageSpeaksTheTextAndShowsWhatWasHeard()
        {
            SignIn("admin@example.com", "Admin123!");
            var app = Open("/speech");

            Fire(app, () => app.FindAll("textarea")[0].Input("Good morning"));
            Click(app, "Speak");
            app.WaitForAssertion(() => Assert.StartsWith("data:audio/wav;base64,UklGR", (string)JSInterop.VerifyInvoke("setAudioSource").Arguments[1]!));
            // The audio goes to the speechplayer element as a WAV data URL.
            Assert.Equal("speechplayer", JSInterop.VerifyInvoke("setAudioSource").Arguments[0]);
            // The modal is closed before Say opens the recognizer.
            Fire(app, () => app.Find(".modal-header .btn-close").Click());

            Click(app, "Say");
            Assert.Equal("hello world", await Dictate(app, "hello world"));
            app.WaitForAssertion(() => Assert.Empty(app.FindAll(".modal")));
            Assert.Equal("hello world", app.FindAll("textarea")[1].GetAttribute("value"));
        }

        [Fact]
        public void EmptyTextAlertsAndAFailedSynthesisShowsItsError()
        {
            SignIn("admin@example.com", "Admin123!");
            var app = Open("/speech");

            Fire(app, () => app.FindAll("textarea")[0].Input(""));
            Click(app, "Speak");
            app.WaitForAssertion(() => Assert.Equal(new object[] { "Text cannot be empty." }, JSInterop.VerifyInvoke("alert").Arguments));
            // Pressing Escape on the modal closes it.
            Fire(app, () => app.Find(".modal").KeyDown("Escape"));
            app.WaitForAssertion(() => Assert.Empty(app.FindAll(".modal")));

            // "**" is not empty to the page, so it reaches synthesis, and synthesis fails with its
            // own error.
            Fire(app, () => app.FindAll("textarea")[0].Input("**"));
            Click(app, "Speak");
            // VerifyInvoke("alert", 2) requires exactly two alert calls, and [1] picks the later
            // one.
            app.WaitForAssertion(() => Assert.Equal(new object[] { "Error: Text is empty." }, JSInterop.VerifyInvoke("alert", 2)[1].Arguments));
        }

        [Fact]
        public async Task DictatedPromptIsStored()
        {
            var userId = SignIn("vip@example.com", "Vip123!");
            var app = Open("/userprompts");

            // The microphone button in the header starts a dictated prompt, which is stored for
            // the signed-in user.
            Fire(app, () => Button(app.Find("thead"), "fa-microphone").Click());
            var text = await Dictate(app, "hello world");

            app.WaitForAssertion(() => Assert.Empty(app.FindAll(".modal")));
            Assert.Contains(await Data.GetPromptsForUserAsync(userId), p => p.Text == text);
        }

        [Fact]
        public async Task FastChatAsksTheDictatedQuestionAndSpeaksItsAnswer()
        {
            SignIn("vip@example.com", "Vip123!");
            var app = Open("/fastchat");

            Click(app, "Ask a question");
            await Dictate(app, "hello world");
            // The dictated question is asked at once, and its answer fills the second textarea.
            app.WaitForAssertion(() => Assert.Contains("You asked: \"hello world\"", app.FindAll("textarea")[1].GetAttribute("value")));

            var answer = app.FindAll("textarea")[1].GetAttribute("value");
            // The speaker button in the article copies the shown answer into the modal and speaks
            // it.
            Fire(app, () => Button(app.Find("article"), "fa-volume-up").Click());
            app.WaitForAssertion(() => Assert.Equal(answer, app.Find(".modal-body textarea").GetAttribute("value")));
            app.WaitForAssertion(() => JSInterop.VerifyInvoke("setAudioSource"));
        }

        [Fact]
        public async Task AnswerOfAPromptIsSpoken()
        {
            var prompt = await Data.AddPromptAsync(new Prompt { Text = "Spoken " + Guid.NewGuid(), Date = DateTime.Now, UserId = SignIn("vip@example.com", "Vip123!") });
            // The answer is made in code, so the detail row has one to speak.
            var answer = await Data.GetAnswerFromAI(prompt, "local-gemini-key-vip", 1);
            var app = Open("/userprompts");
            Fire(app, () => app.FindAll(".grid-filter")[1].Input(prompt.Text));
            Fire(app, () => app.Find(".grid-detail-toggle").Click());

            Fire(app, () => Button(app.Find(".grid-detail-row"), "fa-volume-up").Click());

            app.WaitForAssertion(() => Assert.Equal(answer.Text, app.Find(".modal-body textarea").GetAttribute("value")));
            app.WaitForAssertion(() => JSInterop.VerifyInvoke("setAudioSource"));
        }

        [Fact]
        public void BotHubSaysTheAnswerAndSavesTheAudio()
        {
            SignIn("admin@example.com", "Admin123!");
            var app = Open("/BotHubAnswer");
            Fire(app, () => app.FindAll("textarea")[1].Input("Say something"));
            Click(app, "Get Answer");
            app.WaitForAssertion(() => Assert.Contains("Say something", app.FindAll("textarea")[2].GetAttribute("value")));

            Click(app, "Say Answer");
            // The answer's audio is passed to playTTSResult as base64.
            app.WaitForAssertion(() => Assert.StartsWith("UklGR", (string)JSInterop.VerifyInvoke("playTTSResult").Arguments[0]!));

            Click(app, "Save audio");
            // Saving raises two alerts in order, first for the disk folder and then for the
            // database, and leaves an mp3 in the folder's audio directory.
            app.WaitForAssertion(() => Assert.Equal(
                new[] { "Audio file saved to Yandex Disk", "Audio file saved to database" },
                JSInterop.Invocations["alert"].Select(i => (string)i.Arguments[0]!)));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(StandIn.DiskFolder, "audio"), "*.mp3"));
        }
    }
}
