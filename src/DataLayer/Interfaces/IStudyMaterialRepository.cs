/*
 * Adds study material lookups by title fragment and by module id.
 */
using Models;

namespace DataLayer.Interfaces;

public interface IStudyMaterialRepository : ICrudRepository<StudyMaterial>
{
    Task<IEnumerable<StudyMaterial>> GetByTitleAsync(string title);
    Task<IEnumerable<StudyMaterial>> GetByModuleIdAsync(Guid moduleId);
}
