/*
 * Adds enrollment lookups by student id and by course id.
 */
using Models;

namespace DataLayer.Interfaces;

public interface IEnrollmentRepository : ICrudRepository<Enrollment>
{
    Task<IEnumerable<Enrollment>> GetByStudentIdAsync(Guid studentId);
    Task<IEnumerable<Enrollment>> GetByCourseIdAsync(Guid courseId);
}
