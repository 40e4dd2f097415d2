/*
 * Records one student's membership in one group.
 */
namespace Models;

public class StudentGroupMember
{
    public Guid Id { get; set; }
    public Guid StudentGroupId { get; set; }
    public Guid StudentId { get; set; }
    /// <summary>
    /// New rows start as "Pending". The repository's active and pending queries also require
    /// IsActive to be true.
    /// </summary>
    public string Status { get; set; } = "Pending";
    public DateTime JoinedAt { get; set; }
    public Guid? ApprovedBy { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
