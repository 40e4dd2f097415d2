/*
 * Personal details for a user, keyed by UserId with no separate Id. UserProfileRepository searches
 * these rows by exact FirstName.
 */
namespace Models;

public class UserProfile
{
    public Guid UserId { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? DisplayName { get; set; }
    public string? Occupation { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
