/*
 * Creates one-time login links: stores a random token for a user, client and target path with a
 * fixed lifetime, then returns the web app's token-login URL carrying that token. The target path
 * is kept only in the stored row, and redemption through the token repository returns it.
 */
using System.Security.Cryptography;
using API.Configuration;
using DataLayer.Interfaces;
using Microsoft.Extensions.Options;
using Models;

namespace API.WhatsApp;

/// <summary>
/// Makes single-use, expiring login links: WebApp:BaseUrl + the token-login path with a new token.
/// </summary>
public sealed class PreAuthLinkGenerator : IPreAuthLinkGenerator
{
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(24);

    private readonly IPreAuthTokenRepository _repository;
    private readonly WebAppOptions _webAppOptions;
    private readonly ILogger<PreAuthLinkGenerator> _logger;

    public PreAuthLinkGenerator(
        IPreAuthTokenRepository repository,
        IOptions<WebAppOptions> webAppOptions,
        ILogger<PreAuthLinkGenerator> logger)
    {
        _repository = repository;
        _webAppOptions = webAppOptions.Value;
        _logger = logger;
    }

    public async Task<string> GenerateLinkAsync(Guid userId, Guid clientInformationId, string targetPath, string? label = null)
    {
        // 32 random bytes become 64 lowercase hex characters, which need no URL encoding.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

        await _repository.AddAsync(new PreAuthToken
        {
            Token = token,
            UserId = userId,
            ClientInformationId = clientInformationId,
            TargetPath = targetPath,
            ExpiresAt = DateTime.UtcNow.Add(TokenLifetime)
        });

        _logger.LogInformation("Login link made for user {UserId} to {TargetPath} ({Label})", userId, targetPath, label);
        // A trailing slash on BaseUrl is trimmed, so the path joins with exactly one slash.
        return $"{_webAppOptions.BaseUrl.TrimEnd('/')}/token-login?token={token}";
    }
}
