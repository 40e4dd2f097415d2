/*
 * Adds lookup of the content row for a study material.
 */
using Models;

namespace DataLayer.Interfaces;

public interface IStudyMaterialContentRepository : ICrudRepository<StudyMaterialContent>
{
    Task<StudyMaterialContent?> GetByStudyMaterialIdAsync(Guid studyMaterialId);
}
