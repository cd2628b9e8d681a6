/*
 * Blazor page for users in the "vipuser" role that lists their chats in a DevExpress grid and
 * sends questions about a chosen chat. On load it reads the UserId claim from the cascaded
 * authentication state, then fetches that user's API key and chats through DataService. The grid's
 * save and delete handlers write through DataService and then reload the whole list. DoNewRequest
 * picks a chat and opens the modal, and SendRequest sends the question with that chat id and the
 * stored key.
 */
using System.Security.Claims;
using DevExpress.Blazor;
using GeminiWA.Data;
using GeminiWA.Models;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;

namespace GeminiWA.Pages;

[Route("/userchats"), Authorize(Roles = "vipuser")]
public partial class UserChatsPage : ComponentBase
{
    [Inject] DataService DataService { get; set; } = null!;

    string question = "";
    string userId = "";
    string answer = "";
    List<Chat> items = new List<Chat>();
    string ApiKey = string.Empty;

    DxGrid MyGrid;
    bool busy;

    bool showAnswer = false;
    bool ViewModalChat = false;

    /// <summary>
    /// Set by DoNewRequest and read by SendRequest, so a request uses the chat chosen last; it is
    /// null until one is chosen.
    /// </summary>
    Guid? ChatId = null;

    #pragma warning disable 1998
    [CascadingParameter] protected Task<AuthenticationState> AuthState { get; set; } = null!;
    protected override async Task OnInitializedAsync()
    {
        busy = true;

        var authState = await AuthState;
        // The key lookup and the chat query are both scoped by this id.
        userId = authState.User.FindFirstValue("UserId");
        ApiKey = await DataService.GetUserApiKey(userId);

        items = await DataService.GetChatsAsync(userId);

        busy = false;
    }

    async Task SendRequest()
    {
        busy = true;

        answer = await DataService.ProcessChatRequest(ChatId, question, ApiKey);

        busy = false;

        showAnswer = true;

        StateHasChanged();
    }

    async Task DoNewRequest(Guid chatId)
    {
        ChatId = chatId;
        question = string.Empty;
        ViewModalChat = true;
    }

    async Task OnEditModelSaving(GridEditModelSavingEventArgs args)
    {
        Chat editModel = (Chat)args.EditModel;

        // A new row gets a fresh Chat owned by the signed-in user. An edit looks up the existing
        // item by Id in items, which gives null if it is absent.
        Chat chat = (args.IsNew ? 
            new Chat()
            {
                Description = editModel.Description,
                Date = DateTime.Now, 
                UserId = userId,
                IsClosed = false
            } 
            : items.Find(x => x.Id == editModel.Id)
        );

        if (chat != null)
        {
            chat.Description = editModel.Description;
            chat.UserId = userId;
            chat.IsClosed = editModel.IsClosed;

            if (args.IsNew)
            {
                chat.Date = DateTime.Now;
            }
        }

        // New and edited chats both go through AddChatAsync, and the list is then reloaded rather
        // than patched.
        await DataService.AddChatAsync(chat);

        items = await DataService.GetChatsAsync(userId);
    }

    async Task OnDataItemDeleting(GridDataItemDeletingEventArgs e)
    {
        // The delete goes ahead only when the grid's item is found by Id in the loaded list.
        var data = items.Find(x => x.Id == (e.DataItem as Chat).Id);
        if (data != null)
        {
            await DataService.DeleteChat(data.Id);

            items = await DataService.GetChatsAsync(userId);
        }
    }

}
