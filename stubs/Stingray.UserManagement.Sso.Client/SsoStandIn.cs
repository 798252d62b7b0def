// Stand-in for the host product's sign-in client (Stingray.UserManagement.Sso.Client), which is
// not part of this repository. It reads tokens and hands out unsigned ones for a configured user,
// so the embedded chat can run against the Sailor server stand-in. It signs in nobody for real.
namespace Stingray.UserManagement.Sso.Client;

using System.Security.Claims;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

/// <summary>The claims the embedded chat reads from an access token.</summary>
/// <param name="Username">The signed-in user's name.</param>
/// <param name="Expires">When the token expires.</param>
public sealed record TokenClaims(string? Username, DateTimeOffset Expires)
{
    /// <summary>Reads a token's claims, or null when the token can't be read.</summary>
    /// <param name="token">The access token.</param>
    public static TokenClaims? Read(string? token)
    {
        try
        {
            JsonWebToken jwt = new(token);
            // A token without an exp claim has no readable expiry.
            if (jwt.ValidTo == DateTime.MinValue)
            {
                return null;
            }

            return new TokenClaims(jwt.TryGetPayloadValue("name", out string name) ? name : null, new DateTimeOffset(jwt.ValidTo, TimeSpan.Zero));
        }
        catch (Exception ex) when (ex is ArgumentException or SecurityTokenException)
        {
            return null;
        }
    }
}

/// <summary>Hands the signed-in user's access token to the host's services.</summary>
public interface ISsoAccessTokenAccessor
{
    /// <summary>
    /// Gets the current access token. Throws <see cref="InvalidOperationException"/> while the
    /// sign-in is not there yet.
    /// </summary>
    ValueTask<string?> GetAccessTokenAsync();
}

/// <summary>
/// Issues an unsigned token for a configured user with a fixed lifetime, renewed once it has
/// expired.
/// </summary>
public sealed class UnsignedSsoTokenAccessor : ISsoAccessTokenAccessor
{
    private readonly string? _username;
    private readonly TimeSpan _lifetime;
    private string? _token;

    /// <summary>Initializes a new instance of the <see cref="UnsignedSsoTokenAccessor"/> class.</summary>
    /// <param name="username">The user the tokens are for; null while nobody is signed in.</param>
    /// <param name="lifetime">How long each token lives.</param>
    public UnsignedSsoTokenAccessor(string? username, TimeSpan lifetime)
    {
        _username = username;
        _lifetime = lifetime;
    }

    /// <inheritdoc/>
    public ValueTask<string?> GetAccessTokenAsync()
    {
        if (string.IsNullOrWhiteSpace(_username))
        {
            throw new InvalidOperationException("No user is signed in yet.");
        }

        if (TokenClaims.Read(_token) is not { } claims || claims.Expires <= DateTimeOffset.UtcNow)
        {
            DateTime now = DateTime.UtcNow;
            _token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity([new Claim("name", _username)]),
                IssuedAt = now,
                NotBefore = now,
                Expires = now + _lifetime,
            });
        }

        return ValueTask.FromResult<string?>(_token);
    }
}
