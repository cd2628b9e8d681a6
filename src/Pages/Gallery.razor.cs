/*
 * A Blazor page for the "vipuser" role that loads the list of DalleImage items from the data
 * service on initialization and reloads it in OnSave. IsBusy is set around each load, and
 * ShowPopup with currentitem hold the popup state for one item.
 */
using GeminiWA.Data;
using GeminiWA.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;


namespace GeminiWA.Pages
{
        [Authorize(Roles = "vipuser")]
        [Route("/gallery")]

    public partial class Gallery : ComponentBase
    {
        [Inject] private DataService DataService { get; set; }

        List<DalleImage> items = new List<DalleImage>();

        public bool IsBusy { get; set; }

        protected override async Task OnInitializedAsync()
        {
            IsBusy = true;
            items = await DataService.GetDalleImagesAsync();
            IsBusy = false;
        }



        private bool ShowGenerateDialogue;

        /// <summary>
        /// Closes the generate dialogue first, then replaces the whole list with a fresh fetch, so
        /// the page matches the stored images.
        /// </summary>
        private async Task OnSave()
        {
            ShowGenerateDialogue = false;
            IsBusy = true;
            items = await DataService.GetDalleImagesAsync();
            IsBusy = false;
        }


        private bool ShowPopup;

        private DalleImage currentitem;

    }
}
