/*
 * Adds lookup of the pages belonging to one content row.
 */
using Models;

namespace DataLayer.Interfaces;

public interface IStudyMaterialPageRepository : ICrudRepository<StudyMaterialPage>
{
    Task<IEnumerable<StudyMaterialPage>> GetByContentIdAsync(Guid contentId);
}
