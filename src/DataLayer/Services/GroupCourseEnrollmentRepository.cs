/*
 * Untracked reads of group-to-course enrollments: active rows by course or by group, and one row
 * for a group and course pair.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class GroupCourseEnrollmentRepository(OnlineEducationContext context) : CrudRepository<GroupCourseEnrollment>(context), IGroupCourseEnrollmentRepository
{
    public async Task<IEnumerable<GroupCourseEnrollment>> GetActiveByCourseIdAsync(Guid courseId) =>
        await Set.AsNoTracking().Where(e => e.CourseId == courseId && e.IsActive).ToListAsync();

    public async Task<IEnumerable<GroupCourseEnrollment>> GetActiveByGroupIdAsync(Guid studentGroupId) =>
        await Set.AsNoTracking().Where(e => e.StudentGroupId == studentGroupId && e.IsActive).ToListAsync();

    /// <summary>
    /// When the pair has several rows, sorting IsActive descending puts an active one first, so an
    /// inactive row comes back only if no active one exists.
    /// </summary>
    public async Task<GroupCourseEnrollment?> GetByGroupAndCourseAsync(Guid studentGroupId, Guid courseId) =>
        await Set.AsNoTracking().Where(e => e.StudentGroupId == studentGroupId && e.CourseId == courseId)
            .OrderByDescending(e => e.IsActive).FirstOrDefaultAsync();
}
