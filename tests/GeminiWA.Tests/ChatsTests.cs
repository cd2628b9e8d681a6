/*
 * Drives the chat pages through App's router against the server StandIn starts, then reads the
 * store through DataService, so each step is checked both on screen and in data. Descriptions
 * carry a fresh Guid, so rows left by earlier runs never match. Every event goes through Fire, so
 * it lands between two renders.
 */
using GeminiWA.Models;

namespace GeminiWA.Tests
{
    /// <summary>
    /// Chats, their prompts and answers, and the single chat prompt page.
    /// </summary>
    public class ChatsTests : AppTest
    {
        [Fact]
        public async Task ChatIsAddedEditedClosedAndDeleted()
        {
            // SignIn returns the id from the token's UserId claim, which is needed to find the new
            // chat among that user's chats.
            var userId = SignIn("vip@example.com", "Vip123!");
            var text = "Chat " + Guid.NewGuid();
            var app = Open("/userchats");

            // The add button is the one with the fa-plus icon inside the table header, not one in
            // a row.
            Fire(app, () => Button(app.Find("thead"), "fa-plus").Click());
            Fire(app, () => app.Find(".grid-edit-form textarea").Input(text));
            Fire(app, () => app.Find(".grid-edit-save").Click());
            app.WaitForAssertion(() => Row(app, text));
            // Single fails unless exactly one of the user's chats has this description, which the
            // Guid in the text makes certain.
            var chat = (await Data.GetChatsAsync(userId)).Single(c => c.Description == text);
            Assert.False(chat.IsClosed);

            Fire(app, () => Button(Row(app, text), "fa-edit").Click());
            Fire(app, () => app.Find(".grid-edit-form textarea").Input("Closed " + text));
            // Change(true) ticks the closed checkbox, and the stored chat must then report
            // IsClosed.
            Fire(app, () => app.Find(".grid-edit-form input[type=checkbox]").Change(true));
            Fire(app, () => app.Find(".grid-edit-save").Click());
            // The edited row shows at once; the form closes once the change is stored.
            app.WaitForAssertion(() => Assert.Empty(app.FindAll(".grid-edit-form")));
            Row(app, "Closed " + text);
            Assert.True((await Data.GetChatAsync(chat.Id)).IsClosed);

            // The second filter box, at index 1, filters by description and narrows the grid to
            // this chat, so the detail toggle found next belongs to it.
            Fire(app, () => app.FindAll(".grid-filter")[1].Input("Closed " + text));
            Fire(app, () => app.Find(".grid-detail-toggle").Click());
            // A closed chat keeps its New Request button disabled.
            app.WaitForAssertion(() => Assert.True(app.FindAll("button").Single(b => b.TextContent.Contains("New Request")).HasAttribute("disabled")));

            // Row(app, text) still finds the row, because "Closed " + text contains text.
            Fire(app, () => Button(Row(app, text), "fa-times").Click());
            Fire(app, () => app.Find(".grid-delete-yes").Click());
            app.WaitForAssertion(() => Assert.DoesNotContain(app.FindAll("tbody tr"), r => r.TextContent.Contains(text)));
            Assert.Null(await Data.GetChatAsync(chat.Id));
        }

        [Fact]
        public async Task NewRequestAddsPromptAndAnswerToTheChat()
        {
            var userId = SignIn("vip@example.com", "Vip123!");
            // The chat is added straight through DataService, so the page only has to list it.
            var chat = await Data.AddChatAsync(new Chat { Description = "Talk " + Guid.NewGuid(), Date = DateTime.Now, UserId = userId });
            var app = Open("/userchats");
            Fire(app, () => app.FindAll(".grid-filter")[1].Input(chat.Description));
            Fire(app, () => app.Find(".grid-detail-toggle").Click());
            app.WaitForAssertion(() => Assert.Contains("No chat prompts found.", app.Markup));

            Fire(app, () => app.FindAll("button").Single(b => b.TextContent.Contains("New Request")).Click());
            Fire(app, () => app.Find(".modal-body textarea").Input("First question"));
            Fire(app, () => app.FindAll("button").Single(b => b.TextContent.Contains("Send Request")).Click());

            // The answer is written into the modal's textarea value and echoes the question.
            app.WaitForAssertion(() => Assert.Contains("You asked: \"First question\"", app.Find(".modal-body textarea").GetAttribute("value")));
            var pair = Assert.Single(await Data.GetChatPromptsAsync(chat.Id));
            Assert.Equal("First question", pair.Text);
            // The first request holds one message, the question itself.
            Assert.Contains("held 1 message(s)", pair.Answer);

            // The second request holds three messages: the earlier question, its answer and the
            // new question, so the chat's history is sent along.
            Assert.Contains("held 3 message(s)", await Data.ProcessChatRequest(chat.Id, "Second question", "local-gemini-key-vip"));
        }

        [Fact]
        public async Task SingleChatPromptShowsChatPromptAndAnswerOrNothingForAnUnknownId()
        {
            // No user is signed in, and the page is opened by the prompt's id alone.
            var chat = await Data.AddChatAsync(new Chat { Description = "Shown " + Guid.NewGuid(), Date = DateTime.Now });
            await Data.ProcessChatRequest(chat.Id, "Shown question", "local-gemini-key-vip");
            var pair = Assert.Single(await Data.GetChatPromptsAsync(chat.Id));

            var app = Open($"/single-chat-prompt/{pair.Id}");

            app.WaitForAssertion(() => Assert.Contains("Chat : " + chat.Description, app.Find("h3").TextContent));
            Assert.Contains("Prompt : Shown question", app.Find("h4").TextContent);
            Assert.Equal(pair.Answer, app.Find("textarea").GetAttribute("value"));

            // Id 0 matches no prompt, so the page renders empty headings and an empty answer
            // rather than an error.
            var missing = Open("/single-chat-prompt/0");
            missing.WaitForAssertion(() => Assert.Equal("Prompt : ", missing.Find("h4").TextContent));
            Assert.True(string.IsNullOrEmpty(missing.Find("textarea").GetAttribute("value")));
        }
    }
}
