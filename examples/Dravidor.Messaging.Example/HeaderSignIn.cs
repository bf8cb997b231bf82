// STAND-IN: örnek hostun giriş yerine geçen parçası, gerçek bir kimlik doğrulama değildir.
// Kullanıcı kimliğini X-User-Id, isteğe bağlı rolü X-User-Role başlığından alır.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Dravidor.Messaging.Example;

/// <summary>
/// Authentication handler that signs the caller in from request headers alone: X-User-Id becomes
/// the NameIdentifier claim, and X-User-Role, when present, becomes a role claim.
/// </summary>
public class HeaderSignIn : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "Header";

    public HeaderSignIn(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : base(options, logger, encoder) { }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // A missing, non-numeric, zero or negative id returns NoResult, so the request stays
        // anonymous instead of failing. For example, "abc" or "0" gives NoResult, while "7" signs
        // in user 7.
        if (!int.TryParse(Request.Headers["X-User-Id"], out var userId) || userId <= 0)
            return Task.FromResult(AuthenticateResult.NoResult());

        var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, userId.ToString()) };
        var role = Request.Headers["X-User-Role"].ToString();
        // An empty header adds no role claim. The value is taken as is, so sending "admin" is what
        // makes HttpCurrentUser.IsAdmin true.
        if (role.Length > 0) claims.Add(new Claim(ClaimTypes.Role, role));
        // Giving the identity an authentication type marks it as authenticated.
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName)));
    }
}
