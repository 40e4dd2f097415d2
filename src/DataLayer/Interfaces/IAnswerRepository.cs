/*
 * Adds lookups of a question's answers, either all of them or just the correct ones.
 */
using Models;

namespace DataLayer.Interfaces;

public interface IAnswerRepository : ICrudRepository<Answer>
{
    Task<IEnumerable<Answer>> GetByQuestionIdAsync(Guid questionId);
    Task<IEnumerable<Answer>> GetCorrectAnswersByQuestionIdAsync(Guid questionId);
}
