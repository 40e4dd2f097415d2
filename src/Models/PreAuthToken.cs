namespace Models;

/// <summary>A single-use, expiring login token sent in a WhatsApp link.</summary>
public class PreAuthToken
{
    public Guid Id { get; set; }
    public string Token { get; set; } = string.Empty;
    public Guid UserId { get; set; }
    public User? User { get; set; }
    public Guid ClientInformationId { get; set; }
    public string TargetPath { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
    public DateTime? UsedAt { get; set; }
}
