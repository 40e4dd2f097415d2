/*
 * Adds module lookups by title fragment and by course id.
 */
using Models;

namespace DataLayer.Interfaces;

public interface IModuleRepository : ICrudRepository<Module>
{
    Task<IEnumerable<Module>> GetByTitleAsync(string title);
    Task<IEnumerable<Module>> GetByCourseIdAsync(Guid courseId);
}
