/*
 * Adds lookup of instructor rows by their user id.
 */
using Models;

namespace DataLayer.Interfaces;

public interface IInstructorRepository : ICrudRepository<Instructor>
{
    Task<IEnumerable<Instructor>> GetByUserIdAsync(Guid userId);
}
