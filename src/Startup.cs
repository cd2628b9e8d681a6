using GeminiWA.Data;
using GeminiWA.Shared;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GeminiWA
{
    /// <summary>
    /// Joins the app's services and settings; Program calls it at start, and the tests call it too.
    /// </summary>
    public static class Startup
    {
        public static void AddServices(IServiceCollection services, IConfiguration configuration)
        {
            // The data service, sign-in and speech all live at ApiUrl.
            services.AddScoped(sp => new HttpClient { BaseAddress = new Uri(configuration["ApiUrl"]!) });
            services.AddScoped<DataService>();
            services.AddScoped<StorageService>();
            services.AddScoped<ImageAnalysisService>();
            services.AddScoped<CustomAuthenticationStateProvider>();
            services.AddScoped<AuthenticationStateProvider>(sp => sp.GetRequiredService<CustomAuthenticationStateProvider>());
            services.AddAuthorizationCore();
            services.AddCascadingAuthenticationState();
            // Tools is static, so it reads the setting from here.
            Tools.BotHubUrl = configuration["BotHubUrl"]!;
        }
    }
}
