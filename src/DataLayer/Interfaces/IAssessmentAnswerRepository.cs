/*
 * Adds lookups of a test attempt's recorded answers: all, by question type, or the single one for
 * a question.
 */
using Models;

namespace DataLayer.Interfaces;

public interface IAssessmentAnswerRepository : ICrudRepository<AssessmentAnswer>
{
    Task<IEnumerable<AssessmentAnswer>> GetByAttemptIdAsync(Guid testAttemptId);
    Task<IEnumerable<AssessmentAnswer>> GetByAttemptAndTypeAsync(Guid testAttemptId, string questionType);
    Task<AssessmentAnswer?> GetByAttemptAndQuestionAsync(Guid testAttemptId, Guid questionId);
}
