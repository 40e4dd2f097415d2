/*
 * Untracked enrollment reads filtered by student id or course id; no match gives an empty list.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class EnrollmentRepository(OnlineEducationContext context) : CrudRepository<Enrollment>(context), IEnrollmentRepository
{
    public async Task<IEnumerable<Enrollment>> GetByStudentIdAsync(Guid studentId) =>
        await Set.AsNoTracking().Where(e => e.StudentId == studentId).ToListAsync();

    public async Task<IEnumerable<Enrollment>> GetByCourseIdAsync(Guid courseId) =>
        await Set.AsNoTracking().Where(e => e.CourseId == courseId).ToListAsync();
}
