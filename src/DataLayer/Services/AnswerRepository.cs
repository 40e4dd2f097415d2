/*
 * Untracked answer reads filtered by question, optionally narrowed to rows flagged IsCorrect; an
 * unknown question id gives an empty list.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class AnswerRepository(OnlineEducationContext context) : CrudRepository<Answer>(context), IAnswerRepository
{
    public async Task<IEnumerable<Answer>> GetByQuestionIdAsync(Guid questionId) =>
        await Set.AsNoTracking().Where(a => a.QuestionId == questionId).ToListAsync();

    public async Task<IEnumerable<Answer>> GetCorrectAnswersByQuestionIdAsync(Guid questionId) =>
        await Set.AsNoTracking().Where(a => a.QuestionId == questionId && a.IsCorrect).ToListAsync();
}
