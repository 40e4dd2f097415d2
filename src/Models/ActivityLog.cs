/*
 * One logged event tied to a ClientInformation row. The user and the affected entity are optional,
 * so events with no user or no specific entity can still be stored.
 */
namespace Models;

public class ActivityLog
{
    public Guid Id { get; set; }
    public Guid ClientInformationId { get; set; }
    public Guid? UserId { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string? EntityType { get; set; }
    public Guid? EntityId { get; set; }
    public string? EntityName { get; set; }
    public string? Description { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public string? AdditionalData { get; set; }
    public DateTime CreatedAt { get; set; }
}
