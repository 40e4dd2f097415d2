using System.Security.Claims;

namespace API.Extensions;

/// <summary>
/// Extension methods for the signed-in user of a request
/// </summary>
public static class ClaimsPrincipalExtensions
{
    /// <summary>True when the signed-in user is the user with this id (the token's NameIdentifier claim).</summary>
    public static bool IsUser(this ClaimsPrincipal principal, Guid userId) =>
        principal.FindFirstValue(ClaimTypes.NameIdentifier) == userId.ToString();
}
