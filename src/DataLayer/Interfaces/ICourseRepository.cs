/*
 * Adds course lookups by title fragment and by instructor id.
 */
using Models;

namespace DataLayer.Interfaces;

public interface ICourseRepository : ICrudRepository<Course>
{
    Task<IEnumerable<Course>> GetByTitleAsync(string title);
    Task<IEnumerable<Course>> GetByInstructorIdAsync(Guid instructorId);
}
