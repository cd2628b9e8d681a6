/*
 * Renders a sign-in form at /login, validates the email and password with data annotations, and
 * posts the model as JSON to api/auth/login. A valid submit runs HandleLogin. On a success status,
 * it reads a token object from the body, passes its Token string to the custom authentication
 * state provider, and navigates to the app root in place. A failure status, a null body or a
 * thrown exception instead sets errorMessage, which the next render shows below the form. The
 * single loginModel instance is both the form's model and the request body, so field edits flow
 * straight into what is sent.
 */
using GeminiWA.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace GeminiWA.Layout
{
    [Route("/login")]
    public class Login : ComponentBase, IDisposable
    {
        [Inject] private NavigationManager Navigation { get; set; }
        [Inject] private CustomAuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject] private HttpClient Http { get; set; }

        /// <summary>
        /// Kept as one instance for the component's lifetime: the EditForm validates it, the input
        /// callbacks write into it, and HandleLogin serializes it.
        /// </summary>
        private LoginModel loginModel = new LoginModel();
        /// <summary>
        /// Null means no error paragraph is rendered; HandleLogin resets it to null at the start of
        /// each attempt so a stale message does not linger.
        /// </summary>
        private string errorMessage;

        public class LoginModel
        {
            /// <summary>
            /// Because HandleLogin is wired to OnValidSubmit, these attributes gate the request: an
            /// empty or malformed email, or an empty password, stops submission and shows messages
            /// instead.
            /// </summary>
            [Required]
            [EmailAddress]
            public string Email { get; set; } = "";

            [Required]
            [DataType(DataType.Password)]
            public string Password { get; set; } = "";

            [Display(Name = "Remember me?")]
            public bool RememberMe { get; set; }
        }

        /// <summary>
        /// Runs only after the form validates. Since the callback is created with this component as
        /// receiver, the component re-renders when it completes, which is how a newly set
        /// errorMessage appears.
        /// </summary>
        private async Task HandleLogin()
        {
            errorMessage = null;

            try
            {
                // The relative path resolves against the injected HttpClient's base address; the
                // whole model, RememberMe included, becomes the JSON body.
                var response = await Http.PostAsJsonAsync("api/auth/login", loginModel);
                
                if (response.IsSuccessStatusCode)
                {
                    // Web-default JSON options match names case-insensitively, so a body such as
                    // {"token":"abc"} fills Token; a literal null body yields null and takes the
                    // else branch.
                    var token = await response.Content.ReadFromJsonAsync<TokenResponse>();
                    if (token != null)
                    {
                        // The provider is updated before navigating so the root page renders with
                        // the new authentication state; forceLoad false navigates within the
                        // running app instead of reloading it.
                        await AuthenticationStateProvider.MarkUserAsAuthenticated(token.Token);
                        Navigation.NavigateTo("/", forceLoad: false);
                    }
                    else
                    {
                        errorMessage = "Invalid token response.";
                    }
                }
                else
                {
                    // Every non-success status, 401 or 500 alike, gets this same message; the
                    // response body is not read.
                    errorMessage = "Login failed. Please check your credentials.";
                }
            }
            catch (Exception ex)
            {
                // Network failures and malformed JSON land here, and the exception text is shown
                // to the user as is.
                errorMessage = $"An error occurred: {ex.Message}";
            }
        }

        public class TokenResponse
        {
            public string Token { get; set; }
        }
        public void Dispose()
        {
        }

        /// <summary>
        /// Sequence numbers are fixed per call site so the renderer can diff successive renders;
        /// they must stay constants, not computed values.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex justify-content-center align-items-center vh-100");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "w-50 p-4 bg-secondary border border-1 border-light");
            builder.AddMarkupContent(4, "<div class=\"row align-items-center mb-2\"><div class=\"col-1\"><img src=\"images/robot64.png\" height=\"64\"></div>"
                + "<div class=\"col-10\"><h1 class=\"h3 fw-normal text-white text-start ps-4 ms-4\">Who are you?</h1></div></div>");
            builder.OpenElement(5, "section");
            // The button's SubmitFormOnClick submits this form; EditForm then validates loginModel
            // and calls HandleLogin only if no validation messages result.
            builder.OpenComponent<EditForm>(6);
            builder.AddAttribute(7, "Model", loginModel);
            builder.AddAttribute(8, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleLogin));
            builder.AddAttribute(9, "FormName", "login");
            builder.AddAttribute(10, "ChildContent", (RenderFragment<EditContext>)(context => form =>
            {
                form.OpenComponent<DataAnnotationsValidator>(11);
                form.CloseComponent();
                form.OpenComponent<ValidationSummary>(13);
                form.AddAttribute(14, "class", "text-danger");
                form.AddAttribute(15, "role", "alert");
                form.CloseComponent();

                form.OpenElement(17, "div");
                form.AddAttribute(18, "class", "form-floating mb-3");
                // InputText throws if ValueExpression is missing; the expression names the model
                // field so validation messages and field CSS state attach to Email.
                form.OpenComponent<InputText>(19);
                form.AddAttribute(20, "class", "form-control");
                form.AddAttribute(21, "autocomplete", "username");
                form.AddAttribute(22, "aria-required", "true");
                form.AddAttribute(23, "placeholder", "name@example.com");
                form.AddAttribute(24, "Value", loginModel.Email);
                form.AddAttribute(25, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { loginModel.Email = value; }));
                form.AddAttribute(26, "ValueExpression", (Expression<Func<string>>)(() => loginModel.Email));
                form.CloseComponent();
                form.AddMarkupContent(28, "<label for=\"email\" class=\"form-label\">Email</label>");
                form.OpenComponent<ValidationMessage<string>>(29);
                form.AddAttribute(30, "For", (Expression<Func<string>>)(() => loginModel.Email));
                form.AddAttribute(31, "class", "text-danger");
                form.CloseComponent();
                form.CloseElement();

                form.OpenElement(33, "div");
                form.AddAttribute(34, "class", "form-floating mb-3");
                form.OpenComponent<InputText>(35);
                // Unrecognized attributes such as type pass through to the rendered input, which
                // masks the password.
                form.AddAttribute(36, "type", "password");
                form.AddAttribute(37, "class", "form-control");
                form.AddAttribute(38, "autocomplete", "current-password");
                form.AddAttribute(39, "aria-required", "true");
                form.AddAttribute(40, "placeholder", "password");
                form.AddAttribute(41, "Value", loginModel.Password);
                form.AddAttribute(42, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { loginModel.Password = value; }));
                form.AddAttribute(43, "ValueExpression", (Expression<Func<string>>)(() => loginModel.Password));
                form.CloseComponent();
                form.AddMarkupContent(45, "<label for=\"password\" class=\"form-label\">Password</label>");
                form.OpenComponent<ValidationMessage<string>>(46);
                form.AddAttribute(47, "For", (Expression<Func<string>>)(() => loginModel.Password));
                form.AddAttribute(48, "class", "text-danger");
                form.CloseComponent();
                form.CloseElement();

                form.OpenElement(50, "div");
                form.AddAttribute(51, "class", "checkbox mb-3");
                form.OpenElement(52, "label");
                form.AddAttribute(53, "class", "form-label text-white");
                // Nested inside the label so clicking the text also toggles the box.
                form.OpenComponent<InputCheckbox>(54);
                form.AddAttribute(55, "class", "darker-border-checkbox form-check-input");
                form.AddAttribute(56, "Value", loginModel.RememberMe);
                form.AddAttribute(57, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { loginModel.RememberMe = value; }));
                form.AddAttribute(58, "ValueExpression", (Expression<Func<bool>>)(() => loginModel.RememberMe));
                form.CloseComponent();
                form.AddMarkupContent(59, " Remember me");
                form.CloseElement();
                form.CloseElement();

                form.OpenElement(61, "div");
                form.OpenComponent<DevExpress.Blazor.DxButton>(62);
                form.AddAttribute(63, "Text", "Log in");
                form.AddAttribute(64, "RenderStyle", DevExpress.Blazor.ButtonRenderStyle.Danger);
                form.AddAttribute(65, "SubmitFormOnClick", true);
                form.AddAttribute(66, "SizeMode", DevExpress.Blazor.SizeMode.Large);
                form.CloseComponent();
                form.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Rendered after the outer container closes, so the message sits below the full-height
            // centered panel rather than inside it.
            if (errorMessage != null)
            {
                builder.OpenElement(67, "p");
                builder.AddContent(68, errorMessage);
                builder.CloseElement();
            }
        }

    }
}
