/*
 * Queries the membership rows of student groups without change tracking. Most methods build on one
 * shared per-group query and narrow it further. A member counts as active only when IsActive is
 * true and Status equals "Active". Pending members also need IsActive.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class StudentGroupMemberRepository(OnlineEducationContext context) : CrudRepository<StudentGroupMember>(context), IStudentGroupMemberRepository
{
    /// <summary>
    /// The group-scoped methods share this base query, so they all apply the same group filter and
    /// no tracking.
    /// </summary>
    private IQueryable<StudentGroupMember> InGroup(Guid studentGroupId) =>
        Set.AsNoTracking().Where(m => m.StudentGroupId == studentGroupId);

    public async Task<IEnumerable<StudentGroupMember>> GetByStudentGroupIdAsync(Guid studentGroupId) =>
        await InGroup(studentGroupId).ToListAsync();

    public async Task<IEnumerable<StudentGroupMember>> GetActiveMembersAsync(Guid studentGroupId) =>
        await InGroup(studentGroupId).Where(m => m.IsActive && m.Status == "Active").ToListAsync();

    public async Task<IEnumerable<StudentGroupMember>> GetPendingMembersAsync(Guid studentGroupId) =>
        await InGroup(studentGroupId).Where(m => m.IsActive && m.Status == "Pending").ToListAsync();

    public async Task<IEnumerable<StudentGroupMember>> GetByStudentIdAsync(Guid studentId) =>
        await Set.AsNoTracking().Where(m => m.StudentId == studentId).ToListAsync();

    /// <summary>
    /// Sorting by IsActive in descending order puts true before false, so an active row for the
    /// pair is returned ahead of inactive ones. The result is null when the pair has no row.
    /// </summary>
    public async Task<StudentGroupMember?> GetByGroupAndStudentAsync(Guid studentGroupId, Guid studentId) =>
        await InGroup(studentGroupId).Where(m => m.StudentId == studentId).OrderByDescending(m => m.IsActive).FirstOrDefaultAsync();

    /// <summary>
    /// Uses the same predicate as GetActiveMembersAsync, so the count equals the length of that
    /// list.
    /// </summary>
    public Task<int> GetMemberCountAsync(Guid studentGroupId) =>
        InGroup(studentGroupId).CountAsync(m => m.IsActive && m.Status == "Active");
}
