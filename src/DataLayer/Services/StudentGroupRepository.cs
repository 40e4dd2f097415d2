/*
 * Looks up student groups by course, module, instructor or creator, and lists active or public
 * groups, all without change tracking. Only the two listings filter on IsActive, so the id lookups
 * also return inactive groups.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class StudentGroupRepository(OnlineEducationContext context) : CrudRepository<StudentGroup>(context), IStudentGroupRepository
{
    /// <summary>
    /// CourseId is nullable on the model, so a group with no course never matches a given id.
    /// ModuleId and InstructorId behave the same way.
    /// </summary>
    public async Task<IEnumerable<StudentGroup>> GetByCourseIdAsync(Guid courseId) =>
        await Set.AsNoTracking().Where(g => g.CourseId == courseId).ToListAsync();

    public async Task<IEnumerable<StudentGroup>> GetByModuleIdAsync(Guid moduleId) =>
        await Set.AsNoTracking().Where(g => g.ModuleId == moduleId).ToListAsync();

    public async Task<IEnumerable<StudentGroup>> GetByInstructorIdAsync(Guid instructorId) =>
        await Set.AsNoTracking().Where(g => g.InstructorId == instructorId).ToListAsync();

    public async Task<IEnumerable<StudentGroup>> GetByCreatedByAsync(Guid createdBy) =>
        await Set.AsNoTracking().Where(g => g.CreatedBy == createdBy).ToListAsync();

    /// <summary>
    /// A group must be both public and active. A public group that is inactive is left out.
    /// </summary>
    public async Task<IEnumerable<StudentGroup>> GetPublicGroupsAsync() =>
        await Set.AsNoTracking().Where(g => g.IsPublic && g.IsActive).ToListAsync();

    public async Task<IEnumerable<StudentGroup>> GetActiveGroupsAsync() =>
        await Set.AsNoTracking().Where(g => g.IsActive).ToListAsync();
}
