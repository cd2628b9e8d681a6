// Stands in for the project's missing backend "GeminiApi" (sign-in, storage, speech) and for the outside
// services the client calls: Google Gemini, Azure OpenAI, BotHub (OpenAI-compatible), DALL-E, Yandex Disk
// and Azure AI Vision OCR. Every route is here; data lives in memory (Store.cs), files in "DiskFolder".
using System.ComponentModel;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using GeminiApi;
using Microsoft.IdentityModel.Tokens;

// Serves sign-in, stored data, speech, image generation, chat answers and OCR from one shared
// in-memory Store and local command-line tools. Each route checks its key or input, then reads or
// writes the Store, draws a PNG from a hash of the prompt, builds a reply out of the request's own
// contents, or runs sox, pocketsphinx, espeak-ng or tesseract in a temporary folder. Files meant
// for Yandex Disk are written under the DiskFolder setting instead.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
builder.Services.AddHttpClient("ocr");
builder.Services.AddSingleton(sp => new Store(Store.LoadUsers(sp.GetRequiredService<IWebHostEnvironment>().ContentRootPath)));
var app = builder.Build();
app.UseCors();

// ---- Sign-in ----
app.MapPost("api/auth/login", (LoginRequest req, Store store, IConfiguration cfg) =>
{
    var user = store.Users.FirstOrDefault(u =>
        string.Equals(u.Email, req.Email?.Trim(), StringComparison.OrdinalIgnoreCase) && u.Password == req.Password);
    if (user is null) return Results.Unauthorized();
    var claims = new List<Claim> { new("name", user.Email), new("UserId", user.UserId.ToString()) };
    claims.AddRange(user.Roles.Select(r => new Claim("role", r)));
    var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Api.JwtKey(cfg)));
    var token = new JwtSecurityToken(claims: claims, expires: DateTime.UtcNow.AddDays(1),
        signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
    return Results.Ok(new { token = new JwtSecurityTokenHandler().WriteToken(token) });
});

// ---- Data (backend storage) ----
var data = app.MapGroup("api/data");

data.MapGet("getprompts", (Store s) => s.List<Prompt>());
data.MapGet("getpromptsforuser", (string? userId, Store s) => s.List<Prompt>(p => p.UserId == userId));
data.MapGet("getprompt", (Guid id, Store s) => Api.Found(s.Get<Prompt>(id)));
data.MapPost("addprompt", (Prompt p, Store s) => s.Save(p));
data.MapDelete("deleteprompt", (Guid id, Store s) => Api.Deleted(s.Delete<Prompt>(id)));

data.MapGet("getanswers", (Guid promptId, Store s) => s.List<Answer>(a => a.PromptId == promptId));
data.MapGet("getanswer", (Guid id, Store s) => Api.Found(s.Get<Answer>(id)));
data.MapPost("addanswer", (Answer a, Store s) => s.Save(a));
data.MapDelete("deleteanswer", (Guid id, Store s) => Api.Deleted(s.Delete<Answer>(id)));

data.MapGet("getuserapikey", (string? userId, Store s) => Results.Text(s.User(userId)?.GeminiKey ?? ""));
data.MapGet("getazureapikey", (string? userId, Store s) => Results.Text(s.User(userId)?.AzureKey ?? ""));
data.MapGet("getazureendpoint", (string? userId, Store s, HttpRequest http) =>
    Results.Text(string.IsNullOrEmpty(s.User(userId)?.AzureKey) ? "" : Api.BaseUrl(http)));

data.MapGet("getchats", (string? userId, Store s) => s.List<Chat>(c => c.UserId == userId));
data.MapGet("getchat", (Guid id, Store s) => Api.Found(s.Get<Chat>(id)));
data.MapPost("addchat", (Chat c, Store s) => s.Save(c));
data.MapDelete("deletechat", (Guid id, Store s) => Api.Deleted(s.Delete<Chat>(id)));

data.MapGet("getchatprompts", (Guid chatId, Store s) => s.ChatPrompts(chatId));
data.MapGet("getchatprompt", (long id, Store s) => Api.Found(s.ChatPrompt(id)));
data.MapPost("addchatprompt", (ChatPrompt p, Store s) => s.SaveChatPrompt(p));

// ---- DALL-E and Yandex Disk ----
data.MapGet("getdalleimages", (Store s) => s.List<DalleImage>());

data.MapGet("getimagebytesfromyandexdisk", (string? path, IConfiguration cfg) =>
{
    var file = Api.DiskPath(cfg, path);
    if (file is null) return Results.Text("Bad path.", statusCode: 400);
    if (!File.Exists(file)) return Results.NotFound();
    return Results.File(File.ReadAllBytes(file), file.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "application/octet-stream");
});

data.MapPost("generatedalleimage", (DalleRequest req, string? apiKey, Store s, HttpRequest http) =>
{
    if (string.IsNullOrEmpty(apiKey)) return Results.Unauthorized();
    if (string.IsNullOrWhiteSpace(req.Prompt)) return Results.Text("Prompt is empty.", statusCode: 400);
    var size = req.Size switch { "1024x1024" => (1024, 1024), "1792x1024" => (1792, 1024), "1024x1792" => (1024, 1792), _ => (0, 0) };
    if (size.Item1 == 0) return Results.Text($"Size '{req.Size}' is not supported.", statusCode: 400);
    var (w, h) = size;
    // Real DALL-E does not repeat itself, but here the same prompt, style and quality always give
    // the same picture, because the image is drawn from this hash.
    var seed = SHA256.HashData(Encoding.UTF8.GetBytes($"{req.Prompt}|{req.Style}|{req.Quality}"));
    var id = Guid.NewGuid();
    s.Generated[id] = new GeneratedImage(seed, w, h, Png.Encode(w, h, Png.Draw(w, h, seed)));
    var revised = $"A {req.Style ?? "natural"} picture in {req.Quality ?? "standard"} quality, {w}x{h}, showing: {req.Prompt.Trim()}";
    return Results.Ok(new
    {
        created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        data = new[] { new { url = $"{Api.BaseUrl(http)}api/data/dalleimage/{id}.png", revised_prompt = revised } }
    });
});

data.MapGet("dalleimage/{id:guid}.png", (Guid id, Store s) =>
    s.Generated.TryGetValue(id, out var img) ? Results.File(img.Png, "image/png") : Results.NotFound());

data.MapPost("savedalleimagetoyandexdisk", (DalleImage req, string? yandextoken, Store s, IConfiguration cfg) =>
{
    // Yandex Disk rejects an invalid OAuth token, but here any non-empty token passes and the PNG
    // is only written to the local disk folder.
    if (string.IsNullOrEmpty(yandextoken)) return Results.Unauthorized();
    var name = (req.ImageUrl ?? "").Split('?')[0].TrimEnd('/');
    name = name[(name.LastIndexOf('/') + 1)..];
    if (name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
    if (!Guid.TryParse(name, out var id) || !s.Generated.TryGetValue(id, out var img))
        return Results.Text("No generated image at that url.", statusCode: 404);
    var file = Path.Combine(Api.DiskFolder(cfg), "dalle", $"{id}.png");
    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
    File.WriteAllBytes(file, img.Png);
    double scale = 128.0 / Math.Max(img.Width, img.Height);
    int tw = Math.Max(1, (int)Math.Round(img.Width * scale)), th = Math.Max(1, (int)Math.Round(img.Height * scale));
    var saved = s.Save(new DalleImage
    {
        Id = id, Date = req.Date, ImageUrl = $"dalle/{id}.png", Prompt = req.Prompt, RevisedPrompt = req.RevisedPrompt,
        Thumbnail = Png.Encode(tw, th, Png.Draw(tw, th, img.Seed))
    });
    return Results.Ok(saved);
});

data.MapPost("saveaudiofiletoyandexdisk", (SaveAudioRequest req, IConfiguration cfg) =>
{
    // As with the picture route, any non-empty Yandex token is accepted and the audio is only
    // written to a local folder.
    if (string.IsNullOrEmpty(req.YandexToken)) return Results.Unauthorized();
    var name = req.AudioFile?.FileName ?? "";
    if (name.Length == 0 || name.Contains("..") || Path.GetFileName(name) != name)
        return Results.Text("Bad file name.", statusCode: 400);
    byte[] bytes;
    try { bytes = Convert.FromBase64String(req.Base64Audio ?? ""); }
    catch (FormatException) { return Results.Text("Base64Audio is not base64.", statusCode: 400); }
    if (bytes.Length == 0) return Results.Text("Base64Audio is empty.", statusCode: 400);
    var file = Path.Combine(Api.DiskFolder(cfg), "audio", name);
    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
    File.WriteAllBytes(file, bytes);
    return Results.Ok();
});

data.MapPost("addaudiofile", (AudioFile f, Store s) => s.Save(f));

// ---- Speech (backend) ----
app.MapPost("api/speech/synthesize", (SpeechRequest req) =>
    string.IsNullOrWhiteSpace(req.Text) ? Task.FromResult(Results.Text("Text is empty.", statusCode: 400))
        : Api.Speak(req.Text, req.Voice));

app.MapPost("api/speech/recognize", async (HttpRequest http) =>
{
    using var body = new MemoryStream();
    await http.Body.CopyToAsync(body);
    if (body.Length == 0) return Results.Text("Audio is empty.", statusCode: 400);
    return await Api.InTempDir(async dir =>
    {
        string wav = Path.Combine(dir, "in.wav"), wav16 = Path.Combine(dir, "out.wav");
        await File.WriteAllBytesAsync(wav, body.ToArray());
        // -R: repeatable dither; half a second of silence each side helps pocketsphinx find the utterance.
        var sox = await Api.Run("sox", "-R", wav, "-r", "16000", "-c", "1", "-b", "16", wav16, "pad", "0.5", "0.5");
        if (sox.Code != 0) return Results.Text(sox.Err, statusCode: 500);
        var ps = await Api.Run("pocketsphinx_continuous", "-infile", wav16, "-logfn", "/dev/null");
        if (ps.Code != 0) return Results.Text(ps.Err, statusCode: 500);
        return Results.Text(string.Join(" ", ps.Out.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));
    });
});

// ---- Google Gemini ----
app.MapPost("v1beta/models/{model}:generateContent", async (string model, string? key, HttpRequest http, Store s) =>
{
    static IResult Error(string message) =>
        Results.Json(new { error = new { code = 400, message, status = "INVALID_ARGUMENT" } }, statusCode: 400);
    // Gemini accepts any key valid for the Google project, but here only a GeminiKey listed in
    // users.json passes.
    if (string.IsNullOrEmpty(key) || !s.Users.Any(u => u.GeminiKey == key))
        return Error("API key not valid. Please pass a valid API key.");
    var body = await Api.ReadJson(http);
    var contents = Api.Prop(body, "contents") as JsonArray;
    if (contents is null || contents.Count == 0) return Error("contents is not specified");

    string? question = null, image = null;
    foreach (var content in contents)
    {
        var role = Api.Text(Api.Prop(content, "role"));
        foreach (var part in Api.Prop(content, "parts") as JsonArray ?? [])
        {
            var text = Api.Text(Api.Prop(part, "text"));
            if (!string.IsNullOrWhiteSpace(text) && role is null or "user") question = text;
            if (Api.Prop(part, "inlineData") is { } inline)
            {
                byte[] bytes;
                try { bytes = Convert.FromBase64String(Api.Text(Api.Prop(inline, "data")) ?? ""); }
                catch (FormatException) { return Error("inline_data.data is not base64"); }
                var mime = Api.Text(Api.Prop(inline, "mimeType")) ?? "unknown type";
                image = Png.Size(bytes) is { } size ? $"The attached image ({mime}) is {size.Width}x{size.Height} pixels."
                    : $"The attached file ({mime}) has {bytes.Length} bytes.";
            }
        }
    }
    if (question is null) return Error("No user text in contents.");
    var temperature = Api.Number(Api.Prop(Api.Prop(body, "generationConfig"), "temperature"));
    // No model runs here. The reply only restates the last user text, the message count, the
    // temperature and the size of the last inline image, unlike Gemini, which generates an answer.
    var answer = Api.Compose(model, question, contents.Count, temperature, null, image);
    return Results.Ok(new
    {
        candidates = new[] { new { content = new { role = "model", parts = new[] { new { text = answer } } }, finishReason = "STOP", index = 0 } },
        modelVersion = model
    });
});

// ---- Azure OpenAI and BotHub (OpenAI-compatible) ----
app.MapPost("openai/deployments/{model}/chat/completions", async (string model, HttpRequest http, Store s) =>
{
    var key = http.Headers["api-key"].ToString();
    // Azure OpenAI checks the resource's own keys, but here only an AzureKey from users.json
    // passes. Any deployment name is accepted and simply echoed back as the model.
    if (key.Length == 0 || !s.Users.Any(u => u.AzureKey == key))
        return Api.AzureUnauthorized();
    return Api.ChatCompletion(await Api.ReadJson(http), model);
});

app.MapPost("bothub/v1/chat/completions", async (HttpRequest http) =>
{
    // Any non-empty bearer token passes here, whereas BotHub rejects keys it does not know.
    if (Api.Bearer(http) is null) return Api.BotHubUnauthorized();
    var body = await Api.ReadJson(http);
    return Api.ChatCompletion(body, Api.Text(Api.Prop(body, "model")) ?? "gpt-4o-mini");
});

app.MapPost("bothub/v1/audio/speech", (BotHubSpeechRequest req, HttpRequest http) =>
{
    if (Api.Bearer(http) is null) return Task.FromResult(Api.BotHubUnauthorized());
    if (string.IsNullOrWhiteSpace(req.Input))
        return Task.FromResult(Results.Json(new { error = new { message = "input is empty", type = "invalid_request_error" } }, statusCode: 400));
    return Api.Speak(req.Input, req.Voice);
});

// ---- Azure AI Vision OCR ----
app.MapPost("computervision/imageanalysis:analyze", async (HttpRequest http, IConfiguration cfg, IHttpClientFactory clients) =>
{
    // Azure AI Vision checks the resource's subscription key, but here the key comes from
    // configuration or falls back to a fixed default.
    var expected = cfg["ImageAnalysisKey"] is { Length: > 0 } k ? k : "local-vision-key";
    if (http.Headers["Ocp-Apim-Subscription-Key"].ToString() != expected)
        return Api.AzureUnauthorized();
    static IResult Bad(string message) => Results.Json(new { error = new { code = "InvalidRequest", message } }, statusCode: 400);
    var url = Api.Text(Api.Prop(await Api.ReadJson(http), "url"));
    if (string.IsNullOrWhiteSpace(url)) return Bad("url is missing.");
    byte[] image;
    try
    {
        using var response = await clients.CreateClient("ocr").GetAsync(url);
        if (!response.IsSuccessStatusCode) return Bad($"Downloading the image failed: {(int)response.StatusCode}.");
        image = await response.Content.ReadAsByteArrayAsync();
    }
    catch (Exception e) when (e is HttpRequestException or InvalidOperationException or UriFormatException)
    {
        return Bad($"Downloading the image failed: {e.Message}");
    }
    return await Api.InTempDir(async dir =>
    {
        var file = Path.Combine(dir, "image");
        await File.WriteAllBytesAsync(file, image);
        var ocr = await Api.Run("tesseract", file, "stdout");
        if (ocr.Code != 0) return Results.Text(ocr.Err, statusCode: 500);
        var lines = ocr.Out.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => new { text = t }).ToArray();
        // Azure AI Vision's read result also gives words, bounding polygons and confidences, but
        // here each tesseract output line becomes one text-only line, all inside a single block.
        var blocks = lines.Length == 0 ? [] : new[] { new { lines } };
        return Results.Ok(new { modelVersion = "2023-10-01", readResult = new { blocks } });
    });
});

app.Run();

/// <summary>Lets tests start the server with WebApplicationFactory&lt;Program&gt;.</summary>
public partial class Program { }

/// <summary>Helpers shared by the routes.</summary>
static class Api
{
    public static IResult Found<T>(T? item) where T : class => item is null ? Results.NotFound() : Results.Ok(item);

    public static IResult Deleted(bool done) => done ? Results.Ok() : Results.NotFound();

    /// <summary>This server's own base address, taken from the request, ending in '/'.</summary>
    public static string BaseUrl(HttpRequest r) => $"{r.Scheme}://{r.Host}{r.PathBase}/";

    public static string JwtKey(IConfiguration cfg) =>
        cfg["Jwt:Key"] is { Length: >= 32 } k ? k : "GeminiApi stand-in signing key: 32+ bytes long, local use only";

    public static string DiskFolder(IConfiguration cfg) =>
        cfg["DiskFolder"] is { Length: > 0 } f ? f : Path.Combine(Path.GetTempPath(), "GeminiApiDisk");

    /// <summary>The file for a disk path ("disk:/" prefix allowed); null when empty or it climbs with "..".</summary>
    public static string? DiskPath(IConfiguration cfg, string? path)
    {
        var p = (path ?? "").Trim();
        if (p.StartsWith("disk:/", StringComparison.OrdinalIgnoreCase)) p = p[6..];
        p = p.TrimStart('/', '\\');
        if (p.Length == 0 || p.Split('/', '\\').Contains("..")) return null;
        return Path.Combine(DiskFolder(cfg), p);
    }

    public static string? Bearer(HttpRequest http)
    {
        var auth = http.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && auth[7..].Trim().Length > 0 ? auth[7..].Trim() : null;
    }

    public static IResult AzureUnauthorized() =>
        Results.Json(new { error = new { code = "401", message = "Access denied due to invalid subscription key or wrong API endpoint." } }, statusCode: 401);

    public static IResult BotHubUnauthorized() =>
        Results.Json(new { error = new { message = "Invalid or missing API key", type = "invalid_request_error" } }, statusCode: 401);

    /// <summary>The request body as JSON; null when it is not JSON.</summary>
    public static async Task<JsonNode?> ReadJson(HttpRequest http)
    {
        try { return await JsonNode.ParseAsync(http.Body); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>A property found ignoring case and underscores (inline_data = inlineData = InlineData).</summary>
    public static JsonNode? Prop(JsonNode? node, string name)
    {
        static string Norm(string s) => s.Replace("_", "").ToLowerInvariant();
        return node is JsonObject o ? o.FirstOrDefault(p => Norm(p.Key) == Norm(name)).Value : null;
    }

    /// <summary>A string value, or the joined "text" of an array of content parts.</summary>
    public static string? Text(JsonNode? node) => node switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonArray a => string.Join("\n", a.Select(x => Text(x) ?? Text(Prop(x, "text"))).Where(t => t is not null)),
        _ => null
    };

    public static double? Number(JsonNode? node) => node is JsonValue v
        ? v.TryGetValue<double>(out var d) ? d : double.TryParse(Text(v), System.Globalization.CultureInfo.InvariantCulture, out d) ? d : null
        : null;

    /// <summary>The stand-in LLM's answer, computed from what the request holds.</summary>
    public static string Compose(string model, string question, int messages, double? temperature, string? system, string? image)
    {
        var words = question.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        var sb = new StringBuilder($"[{model}] You asked: \"{question.Trim()}\" ({words} words). ");
        sb.Append($"The request held {messages} message(s); temperature {(temperature is { } t ? t.ToString(System.Globalization.CultureInfo.InvariantCulture) : "default")}.");
        if (!string.IsNullOrWhiteSpace(system)) sb.Append($" System instruction: \"{system.Trim()}\".");
        if (image is not null) sb.Append(' ').Append(image);
        return sb.ToString();
    }

    /// <summary>An OpenAI chat completion answer for {messages, temperature, max_tokens}.</summary>
    public static IResult ChatCompletion(JsonNode? body, string model)
    {
        var messages = Prop(body, "messages") as JsonArray;
        if (messages is null || messages.Count == 0)
            return Results.Json(new { error = new { message = "messages is empty", type = "invalid_request_error" } }, statusCode: 400);
        string? Last(string role) => messages.LastOrDefault(m => Text(Prop(m, "role")) == role) is { } m ? Text(Prop(m, "content")) : null;
        var question = Last("user");
        if (string.IsNullOrWhiteSpace(question))
            return Results.Json(new { error = new { message = "no user message", type = "invalid_request_error" } }, statusCode: 400);
        var text = Compose(model, question, messages.Count, Number(Prop(body, "temperature")), Last("system"), null);
        var finish = "stop";
        // OpenAI counts max_tokens in tokens, but here it counts space-separated words. For
        // example, max_tokens 5 cuts the reply to five words plus an ellipsis and sets
        // finish_reason to length.
        if (Number(Prop(body, "max_tokens")) is { } max && max >= 1)
        {
            var words = text.Split(' ');
            if (words.Length > max) { text = string.Join(' ', words.Take((int)max)) + "…"; finish = "length"; }
        }
        return Results.Ok(new
        {
            id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            @object = "chat.completion",
            created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            model,
            choices = new[] { new { index = 0, message = new { role = "assistant", content = text }, finish_reason = finish } }
        });
    }

    /// <summary>espeak-ng WAV for the text; the voice name picks a female or male variant.</summary>
    public static Task<IResult> Speak(string text, string? voice) => InTempDir(async dir =>
    {
        var v = voice ?? "";
        var variant = new[] { "Emma", "Ava", "nova", "shimmer", "alloy" }.Any(n => v.Contains(n, StringComparison.OrdinalIgnoreCase)) ? "en-us+f3"
            : v.Contains("fable", StringComparison.OrdinalIgnoreCase) ? "en-gb" : "en-us";
        string input = Path.Combine(dir, "text.txt"), wav = Path.Combine(dir, "speech.wav");
        await File.WriteAllTextAsync(input, text);
        var r = await Run("espeak-ng", "-v", variant, "-w", wav, "-f", input);
        return r.Code != 0 ? Results.Text(r.Err, statusCode: 500) : Results.File(await File.ReadAllBytesAsync(wav), "audio/wav");
    });

    /// <summary>Runs the work in a new temporary folder, deleted afterwards.</summary>
    public static async Task<IResult> InTempDir(Func<string, Task<IResult>> work)
    {
        var dir = Directory.CreateTempSubdirectory("geminiapi-").FullName;
        try { return await work(dir); }
        finally { try { Directory.Delete(dir, true); } catch (IOException) { } }
    }

    /// <summary>Runs a tool and waits for it; a tool that cannot start gives code -1 and the reason.</summary>
    public static async Task<(int Code, string Out, string Err)> Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            return (p.ExitCode, await output, await error);
        }
        catch (Win32Exception e) { return (-1, "", $"{file}: {e.Message}"); }
    }
}
