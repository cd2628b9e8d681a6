/*
 * Loads the answers for the cascaded prompt when the component initializes and shows them. The
 * user can delete one, after a browser confirmation, or open one in a new tab. The busy flag is
 * set for the length of each data service call. After a deletion the whole list is fetched again
 * instead of being edited in place.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Components;
using DevExpress.Blazor;
using Microsoft.JSInterop;
using GeminiWA.Models;
using GeminiWA.Data;

namespace GeminiWA.Components
{
    public partial class Answers : ComponentBase
    {
        [CascadingParameter] public Prompt Prompt { get; set; }

        [Parameter]
        public EventCallback<Answer> SayAnswer { get; set; }

        [Inject]
        private IJSRuntime JSRuntime { get; set; }

        [Inject]
        DataService dataService { get; set; }

        private bool busy = false;

        private List<Answer> items = new List<Answer>();

        protected override async Task OnInitializedAsync()
        {
            busy = true;
            // Prompt.Id is read here, so an ancestor must supply the cascaded Prompt before
            // initialization.
            items = await dataService.GetAnswersAsync(Prompt.Id);
            busy = false;
        }

        private async Task RemoveAnswer(Answer item)
        {
            // Calls the browser's window.confirm; cancelling returns false and leaves the list
            // unchanged.
            var confirmed = await JSRuntime.InvokeAsync<bool>(
                "confirm",
                "Are you sure you want to delete this answer?");
            if (!confirmed) return;
            busy = true;
            await dataService.DeleteAnswer(item.Id);
            // Fetches the list again so it matches the stored answers after the delete.
            items = await dataService.GetAnswersAsync(Prompt.Id);
            busy = false;
            // Requests a render explicitly so the fetched list and the cleared busy flag are
            // shown.
            StateHasChanged();
        }

        private async Task ShowInNewTab(Answer item)
        {
            await JSRuntime.InvokeVoidAsync("open", $"singleanswer/{item.Id}", "_blank");
        }

    }
}
