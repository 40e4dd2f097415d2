/*
 * Adds attempt lookups by student and by completion flag, and a student's in-progress attempt at
 * one test.
 */
using Models;

namespace DataLayer.Interfaces;

public interface ITestAttemptRepository : ICrudRepository<TestAttempt>
{
    Task<IEnumerable<TestAttempt>> GetByStudentIdAsync(Guid studentId);
    Task<IEnumerable<TestAttempt>> GetByIsCompletedAsync(bool isCompleted);
    Task<TestAttempt?> GetInProgressAttemptAsync(Guid studentId, Guid testId);
}
