/*
 * Builds a link string to targetPath for a user and client record, with an optional label.
 */
namespace API.WhatsApp;

public interface IPreAuthLinkGenerator
{
    Task<string> GenerateLinkAsync(Guid userId, Guid clientInformationId, string targetPath, string? label = null);
}
