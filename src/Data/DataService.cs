/*
 * Handles the client's data and model calls. Data routes go through GetAsync, PostAsync and
 * DeleteAsync, which prefix api/data/ and resolve against the injected HttpClient's base address.
 * Gemini and Azure OpenAI requests are posted to absolute URLs on the same client. Failures show
 * up in three ways: reads return the type's default, writes and deletes throw on a non-success
 * status, and model calls return a string starting with "Error: ". ProcessChatRequest joins the
 * two sides: it reads a chat's stored pairs, sends them with the new question to Gemini and stores
 * the new pair.
 */
using System.Net.Http;
using System.Text;
using GeminiWA.Models;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static GeminiWA.Models.ChatForApi;

namespace GeminiWA.Data
{
    /// <summary>
    /// Client of the data service (api/data/..., on the injected HttpClient whose base address is
    /// the ApiUrl setting) and of the Gemini and Azure OpenAI services.
    /// </summary>
    public class DataService
    {
        /// <summary>
        /// Part of the generateContent URL built in GenerateContent, so changing it switches the
        /// model for every Gemini call here.
        /// </summary>
        private const string GeminiModel = "gemini-1.5-flash";

        /// <summary>
        /// Serves the relative data routes, which resolve against its base address, and the
        /// absolute Gemini, Azure and image URLs.
        /// </summary>
        private readonly HttpClient Http;
        /// <summary>
        /// Read for GoogleAiUrl on each Gemini call; the value must end in '/' so that the models/
        /// segment joins correctly.
        /// </summary>
        private readonly IConfiguration Configuration;

        public DataService(HttpClient http, IConfiguration configuration)
        {
            Http = http;
            Configuration = configuration;
        }

        //--- prompts and answers

        public Task<List<Prompt>> GetPromptsAsync() => GetAsync<List<Prompt>>("getprompts");

        public Task<List<Prompt>> GetPromptsForUserAsync(string userId) => GetAsync<List<Prompt>>($"getpromptsforuser?userId={userId}");

        /// <summary>
        /// Like every GetAsync read, this yields null rather than throwing when the service answers
        /// with an error status.
        /// </summary>
        public Task<Prompt> GetPromptAsync(Guid id) => GetAsync<Prompt>($"getprompt?id={id}");

        /// <summary>
        /// Stores a new prompt (empty Id) or the changes to an existing one.
        /// </summary>
        public Task<Prompt> AddPromptAsync(Prompt prompt) => PostAsync<Prompt>("addprompt", prompt);

        /// <summary>
        /// Throws HttpRequestException on a non-success status, unlike the reads, which return
        /// null.
        /// </summary>
        public Task DeletePrompt(Guid id) => DeleteAsync($"deleteprompt?id={id}");

        public Task<List<Answer>> GetAnswersAsync(Guid promptId) => GetAsync<List<Answer>>($"getanswers?promptId={promptId}");

        public Task<Answer> GetAnswerAsync(Guid id) => GetAsync<Answer>($"getanswer?id={id}");

        public Task DeleteAnswer(Guid id) => DeleteAsync($"deleteanswer?id={id}");

        /// <summary>
        /// Asks Gemini the prompt's text at temperature t and stores the answer under the prompt.
        /// </summary>
        public async Task<Answer> GetAnswerFromAI(Prompt prompt, string apiKey, double t)
        {
            // t passes unchanged into generationConfig; a Gemini error comes back as an "Error: "
            // string and is stored as the answer text.
            var text = await GetGoogleAiResponseAsync(apiKey, prompt.Text, t);
            var answer = new Answer() { PromptId = prompt.Id, Text = text, Date = DateTime.Now };
            // Returns the answer as the service stored it; a non-success status throws
            // HttpRequestException after the model has already answered.
            return await PostAsync<Answer>("addanswer", answer);
        }

        //--- user settings

        public Task<string> GetUserApiKey(string userId) => Http.GetStringAsync($"api/data/getuserapikey?userId={userId}");

        /// <summary>
        /// GetStringAsync throws HttpRequestException on a non-success status, so these three
        /// settings reads fail loudly instead of yielding null.
        /// </summary>
        public Task<string> GetAzureApiKeyAsync(string userId) => Http.GetStringAsync($"api/data/getazureapikey?userId={userId}");

        public Task<string> GetAzureEndPointAsync(string userId) => Http.GetStringAsync($"api/data/getazureendpoint?userId={userId}");

        //--- chats

        public Task<List<Chat>> GetChatsAsync(string userId) => GetAsync<List<Chat>>($"getchats?userId={userId}");

        public Task<Chat> GetChatAsync(Guid id) => GetAsync<Chat>($"getchat?id={id}");

        public Task<Chat> AddChatAsync(Chat chat) => PostAsync<Chat>("addchat", chat);

        public Task DeleteChat(Guid id) => DeleteAsync($"deletechat?id={id}");

        public Task<List<ChatPrompt>> GetChatPromptsAsync(Guid chatId) => GetAsync<List<ChatPrompt>>($"getchatprompts?chatId={chatId}");

        /// <summary>
        /// Chat prompts are looked up by a long id, while prompts, answers and chats use Guid.
        /// </summary>
        public Task<ChatPrompt> GetChatPromptAsync(long id) => GetAsync<ChatPrompt>($"getchatprompt?id={id}");

        /// <summary>
        /// Sends the chat's earlier prompts and answers with the new question, stores the new pair
        /// in the chat and returns the answer.
        /// </summary>
        public async Task<string> ProcessChatRequest(Guid? chatId, string question, string apiKey)
        {
            // Builds the Gemini history in stored order, with one user turn and one model turn per
            // saved pair.
            var conversation = new List<ContentItem>();
            // chatId must have a value, because .Value throws InvalidOperationException on null
            // before any request is sent; if the lookup fails, GetAsync returns null and the
            // foreach throws.
            foreach (var chatPrompt in await GetChatPromptsAsync(chatId.Value))
            {
                conversation.Add(NewContentItem("user", chatPrompt.Text));
                conversation.Add(NewContentItem("model", chatPrompt.Answer));
            }
            // Example: two saved pairs give five items (user, model, user, model, user), with the
            // new question last.
            conversation.Add(NewContentItem("user", question));
            // Runs at temperature 1; an "Error: " answer is still stored and returned as the
            // chat's reply.
            var answer = await GenerateText(conversation, apiKey);
            // The pair is stored only after generation, so the next request replays it too; a
            // failed store throws and the answer is not returned.
            await PostAsync<ChatPrompt>("addchatprompt", new ChatPrompt() { ChatId = chatId.Value, Text = question, Answer = answer });
            return answer;
        }

        //--- Gemini

        public Task<string> GenerateText(List<ContentItem> conversation, string apiKey) => GenerateContent(conversation, apiKey, 1);

        /// <summary>
        /// A single-turn call: the question becomes one user item, with no history.
        /// </summary>
        public Task<string> GetGoogleAiResponseAsync(string apiKey, string question, double t) =>
            GenerateContent(new List<ContentItem>() { NewContentItem("user", question) }, apiKey, t);

        /// <summary>
        /// Downloads the picture and sends its bytes with the question.
        /// </summary>
        public async Task<string> GetAnswerForImageFromGoogleApi(string imageUrl, string question, string apiKey)
        {
            HttpResponseMessage image;
            try
            {
                // An absolute URL is fetched as given; a relative one resolves against the ApiUrl
                // base.
                image = await Http.GetAsync(imageUrl);
            }
            catch (HttpRequestException)
            {
                // An unreachable picture, or one whose host the browser may not read.
                return "Error: the image could not be loaded";
            }
            // Example: a 404 returns "Error: the image could not be loaded (404)" without calling
            // Gemini.
            if (!image.IsSuccessStatusCode)
                return $"Error: the image could not be loaded ({(int)image.StatusCode})";
            // The picture goes as a second part after the question text, in the same user turn,
            // and its MIME type falls back to image/png when the response has no Content-Type.
            var item = NewContentItem("user", question);
            item.Parts.Add(new ContentPart()
            {
                InlineData = new InlineData()
                {
                    MimeType = image.Content.Headers.ContentType?.MediaType ?? "image/png",
                    Data = Convert.ToBase64String(await image.Content.ReadAsByteArrayAsync())
                }
            });
            return await GenerateContent(new List<ContentItem>() { item }, apiKey, 1);
        }

        /// <summary>
        /// Every Gemini call here ends in this method: it wraps the turns and temperature, posts
        /// JSON and joins the text of the first candidate's parts.
        /// </summary>
        private async Task<string> GenerateContent(List<ContentItem> contents, string apiKey, double t)
        {
            var request = new GeminiRequest() { Contents = contents, GenerationConfig = new GenerationConfig() { Temperature = t } };
            var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            // The URL is absolute, so the HttpClient's base address plays no part, and the key is
            // sent as the key query parameter.
            var response = await Http.PostAsync($"{Configuration["GoogleAiUrl"]}models/{GeminiModel}:generateContent?key={apiKey}", content);
            var body = await response.Content.ReadAsStringAsync();
            // Error bodies are returned as text, not thrown, so callers show or store them like
            // answers.
            if (!response.IsSuccessStatusCode)
                return "Error: " + body;
            var answer = JsonConvert.DeserializeObject<GeminiResponse>(body);
            // Only the first candidate is read, and an empty list throws. Its parts are
            // concatenated: "Hel" and "lo" give "Hello", and a part without text adds nothing,
            // because Concat treats null as empty.
            return string.Concat(answer.Candidates[0].Content.Parts.Select(p => p.Text));
        }

        /// <summary>
        /// Every item starts with exactly one text part; callers may append more, as the image
        /// request does.
        /// </summary>
        private static ContentItem NewContentItem(string role, string text) =>
            new ContentItem() { Role = role, Parts = new List<ContentPart>() { new ContentPart() { Text = text } } };

        //--- Azure OpenAI

        public async Task<string> GetAzureAnswerToPromptAsync(string apiKey, string endpoint, string systemRole, string prompt, string model, float t, int maxTokens)
        {
            // Newtonsoft turns the anonymous members into the JSON keys messages, temperature and
            // max_tokens.
            var body = new
            {
                messages = new[] { new { role = "system", content = systemRole }, new { role = "user", content = prompt } },
                temperature = t,
                max_tokens = maxTokens
            };
            // endpoint must end in '/' because openai/ is appended directly; model is the
            // deployment name in the path, not a body field.
            var request = new HttpRequestMessage(HttpMethod.Post, $"{endpoint}openai/deployments/{model}/chat/completions?api-version=2024-02-01")
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            // The key goes on this request only, leaving the shared HttpClient's default headers
            // untouched.
            request.Headers.Add("api-key", apiKey);
            var response = await Http.SendAsync(request);
            var result = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                return "Error: " + result;
            // Returns choices[0].message.content; a body without that path throws.
            return (string)JObject.Parse(result)["choices"][0]["message"]["content"];
        }

        //--- DALL-E images

        public Task<List<DalleImage>> GetDalleImagesAsync() => GetAsync<List<DalleImage>>("getdalleimages");

        /// <summary>
        /// The bytes of a file on Yandex Disk, or null when it cannot be read.
        /// </summary>
        public async Task<byte[]> GetImageBytesFromYandexDisk(string path)
        {
            // Escaping keeps slashes and spaces in the path as one query value.
            var response = await Http.GetAsync($"api/data/getimagebytesfromyandexdisk?path={Uri.EscapeDataString(path)}");
            // Any non-success status gives null, so callers must check the result before using the
            // bytes.
            return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : null;
        }

        //--- HTTP

        /// <summary>
        /// The default value when the service does not find the item.
        /// </summary>
        private async Task<T> GetAsync<T>(string route)
        {
            var response = await Http.GetAsync("api/data/" + route);
            // An error status, such as not found, yields default, which is null for the lists and
            // items read here.
            if (!response.IsSuccessStatusCode)
                return default;
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }

        private async Task<T> PostAsync<T>(string route, object item)
        {
            var content = new StringContent(JsonConvert.SerializeObject(item), Encoding.UTF8, "application/json");
            var response = await Http.PostAsync("api/data/" + route, content);
            // Throws HttpRequestException on failure, so a write never returns default.
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }

        private async Task DeleteAsync(string route)
        {
            var response = await Http.DeleteAsync("api/data/" + route);
            // No body is read; success is the only result.
            response.EnsureSuccessStatusCode();
        }
    }
}
