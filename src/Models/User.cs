/*
 * A login account within one client, tied to a Role through RoleId. It holds PasswordHash,
 * verification and two-factor flags, and data on failed logins, lockout and the last login.
 * UserRepository matches phone numbers only on active users.
 */
namespace Models;

public class User
{
    public Guid Id { get; set; }
    public Guid ClientInformationId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public Guid RoleId { get; set; }
    public string? PhoneNumber { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsEmailVerified { get; set; }
    public bool TwoFactorEnabled { get; set; }
    public int FailedLoginAttempts { get; set; }
    public DateTime? LockoutEnd { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public string? LastLoginIP { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
