/*
 * Untracked reads of the answers recorded in a test attempt, narrowed by question type or by
 * question.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class AssessmentAnswerRepository(OnlineEducationContext context) : CrudRepository<AssessmentAnswer>(context), IAssessmentAnswerRepository
{
    public async Task<IEnumerable<AssessmentAnswer>> GetByAttemptIdAsync(Guid testAttemptId) =>
        await Set.AsNoTracking().Where(a => a.TestAttemptId == testAttemptId).ToListAsync();

    /// <summary>
    /// The type is compared as an exact string.
    /// </summary>
    public async Task<IEnumerable<AssessmentAnswer>> GetByAttemptAndTypeAsync(Guid testAttemptId, string questionType) =>
        await Set.AsNoTracking().Where(a => a.TestAttemptId == testAttemptId && a.QuestionType == questionType).ToListAsync();

    /// <summary>
    /// If several rows share the attempt and question, which one comes back is not fixed, as no
    /// order is given.
    /// </summary>
    public async Task<AssessmentAnswer?> GetByAttemptAndQuestionAsync(Guid testAttemptId, Guid questionId) =>
        await Set.AsNoTracking().FirstOrDefaultAsync(a => a.TestAttemptId == testAttemptId && a.QuestionId == questionId);
}
