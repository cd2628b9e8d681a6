/*
 * Exercises the prompts grid, its answers, the All prompts list and the single answer page through
 * App's router, reading results back through DataService. AddPrompt appends a Guid to each
 * prompt's text, and OpenPrompt types that text into the grid filter, so a test sees only its own
 * row even when the store holds rows from other tests. Answers made in code come from
 * Data.GetAnswerFromAI with a key and a temperature, and the reply text repeats that temperature.
 */
using GeminiWA.Models;

namespace GeminiWA.Tests
{
    /// <summary>
    /// Prompts, their answers, All prompts and the single answer page.
    /// </summary>
    public class PromptsTests : AppTest
    {
        /// <summary>
        /// The prompts page, filtered down to the rows with that text.
        /// </summary>
        private IRenderedComponent<App> OpenPrompt(string text)
        {
            // Fire retries until the filter box exists, so this works while the grid is still
            // loading; index 1 is the box that filters by prompt text.
            var app = Open("/userprompts");
            Fire(app, () => app.FindAll(".grid-filter")[1].Input(text));
            return app;
        }

        /// <summary>
        /// The Guid keeps each prompt's text unique. userId may be null, as the single answer test
        /// passes it.
        /// </summary>
        private async Task<Prompt> AddPrompt(string userId, string text) =>
            await Data.AddPromptAsync(new Prompt { Text = text + " " + Guid.NewGuid(), Date = DateTime.Now, UserId = userId });

        [Fact]
        public async Task PromptIsAddedEditedFilteredAndDeleted()
        {
            var userId = SignIn("vip@example.com", "Vip123!");
            var text = "Added " + Guid.NewGuid();
            var app = Open("/userprompts");

            Fire(app, () => Button(app.Find("thead"), "fa-plus").Click());
            Fire(app, () => app.Find(".grid-edit-form textarea").Input(text));
            Fire(app, () => app.Find(".grid-edit-save").Click());
            app.WaitForAssertion(() => Row(app, text));
            // Single fails unless exactly one of the user's prompts holds this text.
            var stored = (await Data.GetPromptsForUserAsync(userId)).Single(p => p.Text == text);

            Fire(app, () => Button(Row(app, text), "fa-edit").Click());
            Fire(app, () => app.Find(".grid-edit-form textarea").Input("Edited " + text));
            Fire(app, () => app.Find(".grid-edit-save").Click());
            // The edited row shows at once; the form closes once the change is stored.
            app.WaitForAssertion(() => Assert.Empty(app.FindAll(".grid-edit-form")));
            Row(app, "Edited " + text);
            Assert.Equal("Edited " + text, (await Data.GetPromptAsync(stored.Id)).Text);

            // The filter text is upper-cased, so the check proves the filter ignores case and
            // still leaves exactly one row.
            Fire(app, () => app.FindAll(".grid-filter")[1].Input(("Edited " + text).ToUpperInvariant()));
            app.WaitForAssertion(() => Assert.Contains("Edited " + text, Assert.Single(app.FindAll("tbody tr")).TextContent));

            // Row(app, text) finds the edited row, because its text contains the original text.
            Fire(app, () => Button(Row(app, text), "fa-times").Click());
            Fire(app, () => app.Find(".grid-delete-yes").Click());
            app.WaitForAssertion(() => Assert.DoesNotContain(app.FindAll("tbody tr"), r => r.TextContent.Contains(text)));
            Assert.Null(await Data.GetPromptAsync(stored.Id));
        }

        [Fact]
        public async Task PromptsArePagedAndOneDetailRowIsOpenAtATime()
        {
            var userId = SignIn("vip@example.com", "Vip123!");
            // Thirteen prompts are more than the 12 rows of one page, so the pager must show at
            // least two buttons. The check uses >= because the user may already own other prompts.
            for (var i = 0; i < 13; i++)
                await AddPrompt(userId, "Paged");
            var app = Open("/userprompts");

            app.WaitForAssertion(() => Assert.True(app.FindAll(".grid-pager button").Count >= 2));
            // The first page is full at 12 rows.
            Assert.Equal(12, app.FindAll("tbody tr").Count);
            var firstPage = app.Find("tbody").TextContent;
            // Button 1 moves to another page and button 0 comes back, so the body text must first
            // change and then match page one again.
            Fire(app, () => app.FindAll(".grid-pager button")[1].Click());
            app.WaitForAssertion(() => Assert.NotEqual(firstPage, app.Find("tbody").TextContent));
            Fire(app, () => app.FindAll(".grid-pager button")[0].Click());
            app.WaitForAssertion(() => Assert.Equal(firstPage, app.Find("tbody").TextContent));

            // Opening a second detail row closes the first, so there is still one detail row,
            // toggle 1 is expanded and toggle 0 is not.
            Fire(app, () => app.FindAll(".grid-detail-toggle")[0].Click());
            app.WaitForAssertion(() => Assert.Single(app.FindAll(".grid-detail-row")));
            Fire(app, () => app.FindAll(".grid-detail-toggle")[1].Click());
            app.WaitForAssertion(() => Assert.Equal("true", app.FindAll(".grid-detail-toggle")[1].GetAttribute("aria-expanded")));
            Assert.Single(app.FindAll(".grid-detail-row"));
            Assert.Equal("false", app.FindAll(".grid-detail-toggle")[0].GetAttribute("aria-expanded"));
        }

        [Fact]
        public async Task GetAnswerStoresTheAnswerUnderItsPrompt()
        {
            var prompt = await AddPrompt(SignIn("vip@example.com", "Vip123!"), "Why is the sky blue");
            var app = OpenPrompt(prompt.Text);
            // The filter leaves a single row, so Find gets its toggle.
            Fire(app, () => app.Find(".grid-detail-toggle").Click());

            Fire(app, () => app.FindAll("button").First(b => b.TextContent.Contains("Get Answer")).Click());

            // The modal echoes the prompt text, and then the new answer is the only textarea in
            // the detail row's table.
            app.WaitForAssertion(() => Assert.Contains(prompt.Text, app.Find(".modal-body textarea").GetAttribute("value")));
            app.WaitForAssertion(() => Assert.Single(app.FindAll(".grid-detail-row tbody textarea")));
            var answer = Assert.Single(await Data.GetAnswersAsync(prompt.Id));
            // The answer's text carries temperature 1, the value the Get Answer button asks with.
            Assert.Contains("temperature 1", answer.Text);
            Assert.Equal(answer.Text, app.Find(".grid-detail-row tbody textarea").GetAttribute("value"));
        }

        [Fact]
        public async Task AnswerOpensInNewTabAndIsDeleted()
        {
            var prompt = await AddPrompt(SignIn("vip@example.com", "Vip123!"), "Answered");
            // The answer is made in code with temperature 0.5, so the detail row lists it without
            // going through the modal.
            var answer = await Data.GetAnswerFromAI(prompt, "local-gemini-key-vip", 0.5);
            // Confirm is set up to return true, so the trash button goes ahead with the delete.
            JSInterop.Setup<bool>("confirm", _ => true).SetResult(true);
            var app = OpenPrompt(prompt.Text);
            Fire(app, () => app.Find(".grid-detail-toggle").Click());

            Fire(app, () => Button(app.Find(".grid-detail-row"), "fa-eye").Click());
            // The eye button calls JavaScript open with the answer's singleanswer address and
            // _blank, which opens a new tab.
            Assert.Equal(new object[] { $"singleanswer/{answer.Id}", "_blank" }, JSInterop.VerifyInvoke("open").Arguments);

            Fire(app, () => Button(app.Find(".grid-detail-row"), "fa-trash").Click());
            app.WaitForAssertion(() => Assert.Contains("No data to display", app.Find(".grid-detail-row").TextContent));
            Assert.Empty(await Data.GetAnswersAsync(prompt.Id));
        }

        [Fact]
        public async Task UserWithoutApiKeyGetsNoGetAnswerButton()
        {
            // The plain user has no API key, so the detail row lists no answers and no Get Answer
            // button is rendered.
            var prompt = await AddPrompt(SignIn("plain@example.com", "Plain123!"), "No key");
            var app = OpenPrompt(prompt.Text);

            Fire(app, () => app.Find(".grid-detail-toggle").Click());

            app.WaitForAssertion(() => Assert.Contains("No data to display", app.Find(".grid-detail-row").TextContent));
            Assert.DoesNotContain("Get Answer", app.Markup);
        }

        [Fact]
        public async Task AllPromptsListsEveryUsersPrompts()
        {
            var vipPrompt = await AddPrompt(SignIn("vip@example.com", "Vip123!"), "Of vip");
            var plainPrompt = await AddPrompt(SignIn("plain@example.com", "Plain123!"), "Of plain");
            // The admin signs in last, because each SignIn replaces the token the page reads.
            SignIn("admin@example.com", "Admin123!");

            var app = Open("/AllPrompts");

            app.WaitForAssertion(() => Assert.Contains(vipPrompt.Text, app.Markup));
            Assert.Contains(plainPrompt.Text, app.Markup);
        }

        [Fact]
        public async Task SingleAnswerShowsPromptAndAnswerOrNotFound()
        {
            // The prompt belongs to no user, and no sign-in is needed to open the single answer
            // page.
            var prompt = await AddPrompt(null, "Single");
            var answer = await Data.GetAnswerFromAI(prompt, "local-gemini-key-vip", 1);

            var app = Open($"/singleanswer/{answer.Id}");
            // The page shows two textareas: the prompt first, then the answer.
            app.WaitForAssertion(() => Assert.Equal(2, app.FindAll("textarea").Count));
            Assert.Equal(prompt.Text, app.FindAll("textarea")[0].GetAttribute("value"));
            Assert.Equal(answer.Text, app.FindAll("textarea")[1].GetAttribute("value"));

            // A fresh Guid matches no answer, so the page shows its not-found message.
            var missing = Open($"/singleanswer/{Guid.NewGuid()}");
            missing.WaitForAssertion(() => Assert.Contains("Answer not found", missing.Markup));
        }
    }
}
