/*
 * Adds a group's or a course's active group enrollments and the one row for a group and course
 * pair.
 */
using Models;

namespace DataLayer.Interfaces;

public interface IGroupCourseEnrollmentRepository : ICrudRepository<GroupCourseEnrollment>
{
    Task<IEnumerable<GroupCourseEnrollment>> GetActiveByCourseIdAsync(Guid courseId);
    Task<IEnumerable<GroupCourseEnrollment>> GetActiveByGroupIdAsync(Guid studentGroupId);
    Task<GroupCourseEnrollment?> GetByGroupAndCourseAsync(Guid studentGroupId, Guid courseId);
}
