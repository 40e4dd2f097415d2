/*
 * Reads test attempts by student, by completion, or as the current open attempt, all untracked.
 * The queries rely on the exact Status strings "Completed" and "InProgress".
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class TestAttemptRepository(OnlineEducationContext context) : CrudRepository<TestAttempt>(context), ITestAttemptRepository
{
    public async Task<IEnumerable<TestAttempt>> GetByStudentIdAsync(Guid studentId) =>
        await Set.AsNoTracking().Where(a => a.StudentId == studentId).ToListAsync();

    /// <summary>
    /// Passing false returns every attempt whose Status is not "Completed". So "InProgress"
    /// attempts, and attempts with any other status, land in that list.
    /// </summary>
    public async Task<IEnumerable<TestAttempt>> GetByIsCompletedAsync(bool isCompleted) =>
        await Set.AsNoTracking().Where(a => (a.Status == "Completed") == isCompleted).ToListAsync();

    /// <summary>
    /// When several open attempts exist for one student and test, the one with the latest
    /// AttemptDate is returned.
    /// </summary>
    public async Task<TestAttempt?> GetInProgressAttemptAsync(Guid studentId, Guid testId) =>
        await Set.AsNoTracking()
            .Where(a => a.StudentId == studentId && a.TestId == testId && a.Status == "InProgress")
            .OrderByDescending(a => a.AttemptDate)
            .FirstOrDefaultAsync();
}
