/*
 * Adds student group lookups by course, module, instructor and creator id, plus lists of public
 * groups and of active groups.
 */
using Models;

namespace DataLayer.Interfaces;

public interface IStudentGroupRepository : ICrudRepository<StudentGroup>
{
    Task<IEnumerable<StudentGroup>> GetByCourseIdAsync(Guid courseId);
    Task<IEnumerable<StudentGroup>> GetByModuleIdAsync(Guid moduleId);
    Task<IEnumerable<StudentGroup>> GetByInstructorIdAsync(Guid instructorId);
    Task<IEnumerable<StudentGroup>> GetByCreatedByAsync(Guid createdBy);
    Task<IEnumerable<StudentGroup>> GetPublicGroupsAsync();
    Task<IEnumerable<StudentGroup>> GetActiveGroupsAsync();
}
