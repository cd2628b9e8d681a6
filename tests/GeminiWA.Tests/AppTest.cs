using AngleSharp.Dom;
using GeminiWA;
using GeminiWA.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.AspNetCore.Authorization;
using Newtonsoft.Json.Linq;
using System.Net.Http.Json;

namespace GeminiWA.Tests
{
    /// <summary>
    /// The stand-in server, started once on a loopback port for all tests.
    /// </summary>
    public static class StandIn
    {
        public static readonly string DiskFolder = Directory.CreateTempSubdirectory("geminiwa-disk").FullName;

        private static readonly WebApplicationFactory<Program> factory = Start();

        public static readonly Uri BaseAddress = factory.CreateClient().BaseAddress!;

        private static WebApplicationFactory<Program> Start()
        {
            var server = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
                .UseSetting("DiskFolder", DiskFolder)
                .UseUrls("http://127.0.0.1:0"));
            server.UseKestrel();
            server.StartServer();
            return server;
        }

        public static HttpClient Client() => new HttpClient { BaseAddress = BaseAddress };
    }

    /// <summary>
    /// Renders the app the way Program joins it: the settings point at the stand-in server, the
    /// services are the real ones, and pages are reached through App's router.
    /// </summary>
    public abstract class AppTest : BunitContext
    {
        protected AppTest()
        {
            // Pages wait for the stand-in server, which takes longer than bUnit's default second.
            DefaultWaitTimeout = TimeSpan.FromSeconds(15);
            JSInterop.Mode = JSRuntimeMode.Loose;
            var api = StandIn.BaseAddress.ToString();
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ApiUrl"] = api,
                ["GoogleAiUrl"] = api + "v1beta/",
                ["BotHubUrl"] = api + "bothub/v1",
                ["ImageAnalysis:Endpoint"] = api,
                ["ImageAnalysis:Key"] = "local-vision-key",
            }).Build();
            Services.AddSingleton<IConfiguration>(configuration);
            // bUnit's placeholders give way to the real authorization services.
            Services.RemoveAll<IAuthorizationService>();
            Services.RemoveAll<IAuthorizationPolicyProvider>();
            Startup.AddServices(Services, configuration);
            Services.AddScoped(sp => new HttpClient(new BrowserLikeHandler(() => Offline)) { BaseAddress = new Uri(configuration["ApiUrl"]!) });
        }

        /// <summary>
        /// While set, the app's requests fail as a browser's fetch does without a network.
        /// </summary>
        protected bool Offline { get; set; }

        /// <summary>
        /// Hands every answer back after the current render, as a browser's fetch does; a loopback
        /// answer could otherwise come back before the page has rendered its waiting state.
        /// </summary>
        private sealed class BrowserLikeHandler(Func<bool> offline) : DelegatingHandler(new HttpClientHandler())
        {
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                await Task.Yield();
                if (offline())
                    throw new HttpRequestException("Failed to fetch");
                return await base.SendAsync(request, cancellationToken);
            }
        }

        protected DataService Data => Services.GetRequiredService<DataService>();

        /// <summary>
        /// Signs in through api/auth/login and keeps the token where the provider reads it.
        /// Returns the user's id.
        /// </summary>
        protected string SignIn(string email, string password)
        {
            var response = StandIn.Client().PostAsJsonAsync("api/auth/login", new { Email = email, Password = password }).Result;
            var token = (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["token"]!;
            JSInterop.Setup<string?>("localStorage.getItem", "authToken").SetResult(token);
            return new System.IdentityModel.Tokens.Jwt.JwtSecurityToken(token).Claims.First(c => c.Type == "UserId").Value;
        }

        /// <summary>
        /// The button showing that icon.
        /// </summary>
        protected static IElement Button(IParentNode parent, string icon) =>
            parent.QuerySelectorAll("button").First(b => b.QuerySelector("." + icon) != null);

        /// <summary>
        /// Fires an event once its element is there. The element is found and the event fired
        /// inside the renderer, between two renders, so the event never goes to a handler that a
        /// re-render has replaced.
        /// </summary>
        protected static void Fire(IRenderedComponent<App> app, Action fire)
        {
            var deadline = DateTime.Now + DefaultWaitTimeout;
            while (true)
            {
                try
                {
                    app.InvokeAsync(fire).GetAwaiter().GetResult();
                    return;
                }
                catch (Exception) when (DateTime.Now < deadline)
                {
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Clicks the button with that text once it is there.
        /// </summary>
        protected static void Click(IRenderedComponent<App> app, string text) =>
            Fire(app, () => app.FindAll("button").First(b => b.TextContent.Trim() == text).Click());

        /// <summary>
        /// The first grid row holding that text.
        /// </summary>
        protected static IElement Row(IRenderedComponent<App> app, string text) =>
            app.FindAll("tbody tr").First(r => r.TextContent.Contains(text));

        /// <summary>
        /// The app at that address, as the router shows it.
        /// </summary>
        protected IRenderedComponent<App> Open(string address)
        {
            Services.GetRequiredService<NavigationManager>().NavigateTo(address);
            return Render<App>();
        }
    }
}
