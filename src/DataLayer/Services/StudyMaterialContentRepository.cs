/*
 * Fetches the content row attached to a study material, without change tracking, or returns null
 * when the material has none.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class StudyMaterialContentRepository(OnlineEducationContext context) : CrudRepository<StudyMaterialContent>(context), IStudyMaterialContentRepository
{
    public async Task<StudyMaterialContent?> GetByStudyMaterialIdAsync(Guid studyMaterialId) =>
        await Set.AsNoTracking().FirstOrDefaultAsync(c => c.StudyMaterialId == studyMaterialId);
}
