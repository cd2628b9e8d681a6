using Microsoft.AspNetCore.Components;

namespace GeminiWA.Components
{
    public partial class Busy : ComponentBase
    {
    }
}
