// Stands in for the GeminiApi backend's database and user accounts: the entities it stores, kept in
// memory, and the users read from users.json.
using System.Collections.Concurrent;
using System.Text.Json;

namespace GeminiApi;

/// <summary>What every stored entity with a Guid key has.</summary>
public interface IEntity
{
    Guid Id { get; set; }
    DateTime Date { get; set; }
}

public class Prompt : IEntity
{
    public Guid Id { get; set; }
    public string? Text { get; set; }
    public DateTime Date { get; set; }
    public string? UserId { get; set; }
}

public class Answer : IEntity
{
    public Guid Id { get; set; }
    public string? Text { get; set; }
    public Guid PromptId { get; set; }
    public DateTime Date { get; set; }
}

public class Chat : IEntity
{
    public Guid Id { get; set; }
    public DateTime Date { get; set; }
    public string? UserId { get; set; }
    public string? Description { get; set; }
    public string? ChatContent { get; set; }
    public bool IsClosed { get; set; }
}

public class ChatPrompt
{
    public long Id { get; set; }
    public string? Text { get; set; }
    public string? Answer { get; set; }
    public Guid ChatId { get; set; }
    public Chat? Chat { get; set; }
}

public class DalleImage : IEntity
{
    public Guid Id { get; set; }
    public DateTime Date { get; set; }
    public string? ImageUrl { get; set; }
    public string? Prompt { get; set; }
    public string? RevisedPrompt { get; set; }
    public byte[]? Thumbnail { get; set; }
}

public class AudioFile : IEntity
{
    public Guid Id { get; set; }
    public DateTime Date { get; set; }
    public string? Prompt { get; set; }
    public string? Answer { get; set; }
    public string? FileName { get; set; }
}

/// <summary>A user of users.json, with the keys the outside-service stand-ins accept.</summary>
public class UserAccount
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public Guid UserId { get; set; }
    public List<string> Roles { get; set; } = [];
    public string? GeminiKey { get; set; }
    public string? AzureKey { get; set; }
}

public record LoginRequest(string? Email, string? Password, bool RememberMe);
public record DalleRequest(string? Model, string? Prompt, int N, string? Size, string? Quality, string? Style);
public record SaveAudioRequest(string? Base64Audio, AudioFile? AudioFile, string? YandexToken);
public record SpeechRequest(string? Text, string? Voice);
public record BotHubSpeechRequest(string? Model, string? Input, string? Voice);

/// <summary>A picture drawn by the DALL-E stand-in, kept until it is saved to the disk folder.</summary>
public record GeneratedImage(byte[] Seed, int Width, int Height, byte[] Png);

/// <summary>The in-memory store; one lock guards all tables.</summary>
public sealed class Store
{
    readonly object gate = new();
    readonly Dictionary<Type, Dictionary<Guid, IEntity>> tables = new();
    readonly SortedDictionary<long, ChatPrompt> chatPrompts = new();
    long lastChatPromptId;

    public Store(IReadOnlyList<UserAccount> users) => Users = users;

    public IReadOnlyList<UserAccount> Users { get; }

    /// <summary>Pictures made by generatedalleimage, by id.</summary>
    public ConcurrentDictionary<Guid, GeneratedImage> Generated { get; } = new();

    /// <summary>Reads users.json from the output folder, else from the content root.</summary>
    public static List<UserAccount> LoadUsers(string contentRoot)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "users.json");
        if (!File.Exists(path)) path = Path.Combine(contentRoot, "users.json");
        return JsonSerializer.Deserialize<List<UserAccount>>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
    }

    public UserAccount? User(string? userId) =>
        Users.FirstOrDefault(u => string.Equals(u.UserId.ToString(), userId?.Trim(), StringComparison.OrdinalIgnoreCase));

    Dictionary<Guid, IEntity> Table<T>()
    {
        if (!tables.TryGetValue(typeof(T), out var t)) tables[typeof(T)] = t = new();
        return t;
    }

    /// <summary>Adds the item (new Id when empty, Date now when unset) or replaces the stored one.</summary>
    public T Save<T>(T item) where T : class, IEntity
    {
        lock (gate)
        {
            if (item.Id == Guid.Empty) item.Id = Guid.NewGuid();
            if (item.Date == default) item.Date = DateTime.Now;
            Table<T>()[item.Id] = item;
            return item;
        }
    }

    public T? Get<T>(Guid id) where T : class, IEntity
    {
        lock (gate) return Table<T>().TryGetValue(id, out var e) ? (T)e : null;
    }

    /// <summary>The items that match, newest first.</summary>
    public List<T> List<T>(Func<T, bool>? match = null) where T : class, IEntity
    {
        lock (gate)
            return Table<T>().Values.Cast<T>().Where(x => match?.Invoke(x) ?? true)
                .OrderByDescending(x => x.Date).ToList();
    }

    public bool Delete<T>(Guid id) where T : class, IEntity
    {
        lock (gate)
        {
            if (!Table<T>().Remove(id)) return false;
            if (typeof(T) == typeof(Prompt))
                foreach (var a in Table<Answer>().Values.Cast<Answer>().Where(a => a.PromptId == id).ToList())
                    Table<Answer>().Remove(a.Id);
            if (typeof(T) == typeof(Chat))
                foreach (var p in chatPrompts.Values.Where(p => p.ChatId == id).ToList())
                    chatPrompts.Remove(p.Id);
            return true;
        }
    }

    /// <summary>Adds the chat prompt (next id when 0) or replaces the stored one; Chat is not kept.</summary>
    public ChatPrompt SaveChatPrompt(ChatPrompt item)
    {
        lock (gate)
        {
            if (item.Id <= 0) item.Id = ++lastChatPromptId;
            else lastChatPromptId = Math.Max(lastChatPromptId, item.Id);
            item.Chat = null;
            chatPrompts[item.Id] = item;
            return item;
        }
    }

    public List<ChatPrompt> ChatPrompts(Guid chatId)
    {
        lock (gate) return chatPrompts.Values.Where(p => p.ChatId == chatId).ToList();
    }

    /// <summary>A copy of the chat prompt with its Chat filled in.</summary>
    public ChatPrompt? ChatPrompt(long id)
    {
        lock (gate)
        {
            if (!chatPrompts.TryGetValue(id, out var p)) return null;
            return new ChatPrompt { Id = p.Id, Text = p.Text, Answer = p.Answer, ChatId = p.ChatId, Chat = Get<Chat>(p.ChatId) };
        }
    }
}
