/*
 * A named role scoped to one client through ClientInformationId. User.RoleId refers to it.
 */
namespace Models;

public class Role
{
    public Guid Id { get; set; }
    public Guid ClientInformationId { get; set; }
    public string Name { get; set; } = string.Empty;
}
