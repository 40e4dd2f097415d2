/*
 * A message for one user. CreatedAt defaults to the UTC time of construction, and IsRead defaults
 * to false.
 */
namespace Models;

public class Notification
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string? Message { get; set; }
    public bool IsRead { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
