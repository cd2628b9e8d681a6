namespace GeminiWA.Pages
{
    public partial class Home
    {
    }
}
