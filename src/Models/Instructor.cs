/*
 * An instructor record attached to a User through UserId.
 */
namespace Models;

public class Instructor
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
