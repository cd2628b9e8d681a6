/*
 * Starts the WebAssembly app: it mounts App and HeadOutlet, registers services through Startup,
 * then runs.
 */
using GeminiWA;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");
Startup.AddServices(builder.Services, builder.Configuration);

await builder.Build().RunAsync();
