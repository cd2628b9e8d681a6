using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;

namespace GeminiWA.Data
{
    /// <summary>
    /// Builds the signed-in user from the token that api/auth/login returned: the e-mail is the
    /// name, "UserId" the user's id and each "role" claim a role. The token is kept in
    /// localStorage, so a reload or a new tab stays signed in.
    /// </summary>
    public class CustomAuthenticationStateProvider : AuthenticationStateProvider
    {
        private const string TokenKey = "authToken";

        private readonly StorageService StorageService;

        public CustomAuthenticationStateProvider(StorageService storageService)
        {
            StorageService = storageService;
        }

        public override async Task<AuthenticationState> GetAuthenticationStateAsync()
        {
            var token = await StorageService.GetItemAsync(TokenKey);
            return new AuthenticationState(CreateUser(token));
        }

        public async Task MarkUserAsAuthenticated(string token)
        {
            await StorageService.SetItemAsync(TokenKey, token);
            NotifyAuthenticationStateChanged(Task.FromResult(new AuthenticationState(CreateUser(token))));
        }

        public async Task Logout()
        {
            await StorageService.RemoveItemAsync(TokenKey);
            NotifyAuthenticationStateChanged(Task.FromResult(new AuthenticationState(CreateUser(null))));
        }

        /// <summary>
        /// An anonymous user when there is no token or it has expired.
        /// </summary>
        private static ClaimsPrincipal CreateUser(string? token)
        {
            if (string.IsNullOrEmpty(token))
                return new ClaimsPrincipal(new ClaimsIdentity());
            var jwt = new JwtSecurityTokenHandler().ReadJwtToken(token);
            if (jwt.ValidTo < DateTime.UtcNow)
                return new ClaimsPrincipal(new ClaimsIdentity());
            return new ClaimsPrincipal(new ClaimsIdentity(jwt.Claims, "jwt", "name", "role"));
        }
    }
}
