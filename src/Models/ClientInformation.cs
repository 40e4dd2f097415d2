/*
 * Describes a client organisation with optional subscription limits. User, Role, Course and
 * ActivityLog rows point to it through ClientInformationId. A null limit means no value is stored.
 */
namespace Models;

public class ClientInformation
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? ClientInformationCode { get; set; }
    public string? Domain { get; set; }
    public string? SubscriptionTier { get; set; }
    public int? MaxUsers { get; set; }
    public int? MaxStorageGB { get; set; }
    public DateTime? SubscriptionEndDate { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
