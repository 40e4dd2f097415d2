/*
 * Untracked course reads by title substring or instructor id.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class CourseRepository(OnlineEducationContext context) : CrudRepository<Course>(context), ICourseRepository
{
    /// <summary>
    /// Contains matches a substring, so an empty title returns every course.
    /// </summary>
    public async Task<IEnumerable<Course>> GetByTitleAsync(string title) =>
        await Set.AsNoTracking().Where(c => c.Title.Contains(title)).ToListAsync();

    public async Task<IEnumerable<Course>> GetByInstructorIdAsync(Guid instructorId) =>
        await Set.AsNoTracking().Where(c => c.InstructorId == instructorId).ToListAsync();
}
