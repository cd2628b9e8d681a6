/*
 * Synthesizes speech once, on initialization, for text cascaded from an ancestor. It strips
 * asterisks, picks one of four voices at random, and posts the text and voice as JSON to
 * /api/speech/synthesize. The returned bytes play through a base64 WAV data URI passed to the
 * setAudioSource JavaScript function for the speechplayer audio element. While the request is
 * pending, Busy replaces the player and memo; any failure clears busy, re-renders and shows a
 * browser alert. Memo edits change Text, but nothing re-synthesizes afterwards.
 */
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using GeminiWA.Data;
using GeminiWA.Models;
using System.Net.Http;
using System.Net.Http.Json;
using static System.Net.Mime.MediaTypeNames;
using System.IO;

namespace GeminiWA.Components
{
    public class TextToSpeech : ComponentBase
    {
        /// <summary>
        /// Assigning it here, as the memo and the asterisk stripping do, changes only this
        /// component's value, not the ancestor's.
        /// </summary>
        [CascadingParameter] public string? Text { get; set; }

        [Inject] HttpClient Http { get; set; }
        [Inject] IJSRuntime JSRuntime { get; set; }
        /// <summary>
        /// Each synthesis picks one entry uniformly, so a name added here becomes eligible with no
        /// other change.
        /// </summary>
        private List<string> voices = new List<string>()
        {
            "en-US-AndrewMultilingualNeural", "en-US-AvaMultilingualNeural", "en-US-BrianMultilingualNeural", "en-US-EmmaMultilingualNeural"
        };
        private bool busy = false;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "my-2");
            if (!busy)
            {
                builder.AddMarkupContent(2, "<audio controls=\"controls\" autoplay id=\"speechplayer\" style=\"width:40vw\"></audio>");
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "my-2");
                builder.OpenComponent<DxMemo>(5);
                builder.AddComponentParameter(6, "Rows", 5);
                builder.AddComponentParameter(7, "Text", Text);
                builder.AddComponentParameter(8, "TextChanged", EventCallback.Factory.Create<string>(this, value => Text = value));
                builder.AddComponentParameter(9, "TextExpression", (Expression<Func<string>>)(() => Text));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<Busy>(10);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// busy is set before the await so the first render shows Busy; SynthesizeSpeech clears it
        /// on every path.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            busy = true;
            await SynthesizeSpeech();
        }

        private async Task SynthesizeSpeech()
        {
            // Null or empty text skips the request entirely; busy is cleared before the awaited
            // alert, and the render after OnInitializedAsync completes brings the memo back.
            if (string.IsNullOrEmpty(Text))
            {
                busy = false;
                await JSRuntime.InvokeVoidAsync("alert", "Text cannot be empty.");
                return;
            }

            try
            {
                {
                    // A new Random per call; Next(voices.Count) returns 0 to Count - 1, that is
                    // 0–3 for the four voices.
                    Random random = new Random();

                    int index = random.Next(voices.Count);

                    var voice = voices[index];

                    // remove special symbols
                    Text = Text.Replace("*", "");

                    // PostAsJsonAsync serializes the anonymous object with System.Text.Json web
                    // defaults, so the keys go out camel-cased as text and voice.
                    var response = await Http.PostAsJsonAsync("/api/speech/synthesize", new { Text = Text, Voice = voice });
                    if (response.IsSuccessStatusCode)
                    {
                        var audioDataBytes = await response.Content.ReadAsByteArrayAsync();

                        // Example: bytes 0x01 0x02 0x03 encode to "AQID", giving
                        // data:audio/wav;base64,AQID.
                        string audioDataBase64 = Convert.ToBase64String(audioDataBytes);

                        string audioDataUri = "data:audio/wav;base64," + audioDataBase64;

                        // Cleared and rendered before setAudioSource so the audio element is back
                        // in the DOM when the script looks it up by id.
                        busy = false;

                        StateHasChanged();

                        await JSRuntime.InvokeVoidAsync("setAudioSource", "speechplayer", audioDataUri);
                    }
                    else
                    {
                        busy = false;

                        StateHasChanged();
                        // The error body is read after re-rendering and shown verbatim in the
                        // alert.
                        string error = await response.Content.ReadAsStringAsync();
                        await JSRuntime.InvokeVoidAsync("alert", "Error: " + error);

                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures from the POST, the body reads and the interop calls alike; the
                // alert here is outside any try, so a failure in it propagates.
                busy = false;

                StateHasChanged();
                await JSRuntime.InvokeVoidAsync("alert", "Error synthesizing speech: " + ex.Message);
            }
        }
    }
}
