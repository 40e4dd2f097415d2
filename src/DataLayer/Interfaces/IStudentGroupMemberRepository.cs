/*
 * Adds membership queries by group, by student or by the group and student pair, with separate
 * lists for a group's active and pending members and a member count.
 */
using Models;

namespace DataLayer.Interfaces;

public interface IStudentGroupMemberRepository : ICrudRepository<StudentGroupMember>
{
    Task<IEnumerable<StudentGroupMember>> GetByStudentGroupIdAsync(Guid studentGroupId);
    Task<IEnumerable<StudentGroupMember>> GetActiveMembersAsync(Guid studentGroupId);
    Task<IEnumerable<StudentGroupMember>> GetPendingMembersAsync(Guid studentGroupId);
    Task<IEnumerable<StudentGroupMember>> GetByStudentIdAsync(Guid studentId);
    Task<StudentGroupMember?> GetByGroupAndStudentAsync(Guid studentGroupId, Guid studentId);
    /// <summary>The group's active members.</summary>
    Task<int> GetMemberCountAsync(Guid studentGroupId);
}
