/*
 * Admin-only page code that loads all prompts from the data service once on initialization,
 * setting busy while the fetch runs.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using GeminiWA.Data;
using GeminiWA.Models;

namespace GeminiWA.Pages;

[Authorize(Roles="admin")]
public partial class AllPrompts()
{
    [Inject]
    DataService dataService { get; set; }

    /// <summary>
    /// Starts as an empty list, so anything reading it before the load finishes sees no items
    /// rather than null.
    /// </summary>
    List<Prompt> prompts = new();

    private bool busy;
    protected override async Task OnInitializedAsync() {
        busy = true;
        prompts = await dataService.GetPromptsAsync();
        busy = false;
    }
}
