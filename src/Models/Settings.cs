/*
 * A platform settings row. SettingsRepository treats the active row with the latest UpdatedAt as
 * the current one.
 */
namespace Models;

public class Settings
{
    public Guid Id { get; set; }
    public string? PlatformName { get; set; }
    public string? InstitutionName { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
