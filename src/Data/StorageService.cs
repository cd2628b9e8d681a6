using Microsoft.JSInterop;

namespace GeminiWA.Data
{
    /// <summary>
    /// The browser's localStorage, so values outlive a reload and are shared by the app's tabs.
    /// </summary>
    public class StorageService
    {
        private readonly IJSRuntime JSRuntime;

        public StorageService(IJSRuntime jsRuntime)
        {
            JSRuntime = jsRuntime;
        }

        public ValueTask<string?> GetItemAsync(string key) => JSRuntime.InvokeAsync<string?>("localStorage.getItem", key);

        public ValueTask SetItemAsync(string key, string value) => JSRuntime.InvokeVoidAsync("localStorage.setItem", key, value);

        public ValueTask RemoveItemAsync(string key) => JSRuntime.InvokeVoidAsync("localStorage.removeItem", key);
    }
}
