namespace Gemini.Data
{
    /// <summary>
    /// The user a chat belongs to; the client reads none of its members.
    /// </summary>
    public class ApplicationUser
    {
    }
}
