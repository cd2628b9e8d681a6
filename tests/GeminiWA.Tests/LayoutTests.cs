/*
 * Checks the shared layout: the home page, the login form, the menu each role gets, signing out,
 * and the redirects for users who are signed out or lack a role. The menu is read from the links
 * inside the nav element. A user is signed in either through the login form or through SignIn,
 * which only primes localStorage.getItem with a token.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace GeminiWA.Tests
{
    public class LayoutTests : AppTest
    {
        [Fact]
        public void HomeShowsPictureMenuWithLoginAndStartsClock()
        {
            var app = Open("/");

            // The picture and both clock elements are rendered, and the clock is started by a
            // clockTimer JavaScript call, which is checked last.
            Assert.NotNull(app.Find("img[src='/images/0_1.png']"));
            Assert.Contains("Login", app.Find("nav").TextContent);
            // While signed out the menu offers Login and no Prompts link.
            Assert.DoesNotContain("Prompts", app.Find("nav").TextContent);
            Assert.NotNull(app.Find("#clock"));
            Assert.NotNull(app.Find("#dayOfWeek"));
            JSInterop.VerifyInvoke("clockTimer");
        }

        [Fact]
        public void SignInWithWrongPasswordFailsAndEmptyEmailIsInvalid()
        {
            var app = Open("/login");
            // A wrong password for a real account gives the login failure message, not a
            // validation error.
            Fire(app, () => app.Find("input[type=password]").Change("wrong"));
            Fire(app, () => app.Find("input[autocomplete=username]").Change("admin@example.com"));
            Fire(app, () => app.Find("form").Submit());
            app.WaitForAssertion(() => Assert.Contains("Login failed. Please check your credentials.", app.Markup));

            // With the email cleared, validation stops the submit and shows the required-field
            // message.
            Fire(app, () => app.Find("input[autocomplete=username]").Change(""));
            Fire(app, () => app.Find("form").Submit());
            app.WaitForAssertion(() => Assert.Contains("The Email field is required.", app.Find(".validation-message").TextContent));
        }

        [Fact]
        public void AdminSignsInSeesEveryLinkAndSignsOut()
        {
            var app = Open("/login");
            Fire(app, () => app.Find("input[autocomplete=username]").Change("admin@example.com"));
            Fire(app, () => app.Find("input[type=password]").Change("Admin123!"));
            Fire(app, () => app.Find("form").Submit());

            var navigation = Services.GetRequiredService<NavigationManager>();
            // A successful login navigates to the base address, and the user's name then appears
            // in the top row.
            app.WaitForAssertion(() => Assert.Equal(navigation.BaseUri, navigation.Uri));
            app.WaitForAssertion(() => Assert.Contains("admin", app.Find(".top-row span.text-light").TextContent));
            foreach (var link in new[] { "All", "Speech", "BHPrompt", "FastQA", "FastChat", "Prompts", "Chat", "Images", "OCR", "Gallery", "AzPrompt", "Logout" })
                Assert.Contains(app.FindAll("nav a"), a => a.TextContent.Trim() == link);
            // The token returned by the login is kept through localStorage.setItem.
            JSInterop.VerifyInvoke("localStorage.setItem");

            // Signing out removes the token and sends the user to /login, where the menu offers
            // Login again.
            navigation.NavigateTo("/logout");
            app.WaitForAssertion(() => Assert.EndsWith("/login", navigation.Uri));
            JSInterop.VerifyInvoke("localStorage.removeItem");
            app.WaitForAssertion(() => Assert.Contains(app.FindAll("nav a"), a => a.TextContent.Trim() == "Login"));
        }

        [Fact]
        public void UserWithoutRoleSeesNoAdminLinksAndIsTurnedAwayFromFastQA()
        {
            // This account has no role, so the page renders its not-authorized message and the
            // admin links stay hidden.
            SignIn("plain@example.com", "Plain123!");
            var app = Open("/fastqa");

            app.WaitForAssertion(() => Assert.Contains("You are not authorized", app.Markup));
            var links = app.FindAll("nav a").Select(a => a.TextContent.Trim()).ToList();
            Assert.Contains("Prompts", links);
            Assert.DoesNotContain("All", links);
            Assert.DoesNotContain("Speech", links);
            Assert.DoesNotContain("BHPrompt", links);
        }

        [Fact]
        public void SignedOutUserIsSentToLogin()
        {
            // Without a token, a page that needs a user redirects to /login.
            var app = Open("/userprompts");
            var navigation = Services.GetRequiredService<NavigationManager>();
            app.WaitForAssertion(() => Assert.EndsWith("/login", navigation.Uri));
        }
    }
}
