/*
 * Stores generated analytics data for one entity, which is identified by EntityType plus EntityId.
 */
namespace Models;

public class AnalyticsCache
{
    public Guid Id { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public Guid EntityId { get; set; }
    public string? Data { get; set; }
    /// <summary>
    /// Set to the current UTC time when the object is constructed. ExpiresAt stays null unless set.
    /// </summary>
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ExpiresAt { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime UpdatedAt { get; set; }
}
