/*
 * Untracked reads of instructor rows for a user id, returned as a list that can hold several rows
 * or none.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class InstructorRepository(OnlineEducationContext context) : CrudRepository<Instructor>(context), IInstructorRepository
{
    public async Task<IEnumerable<Instructor>> GetByUserIdAsync(Guid userId) =>
        await Set.AsNoTracking().Where(i => i.UserId == userId).ToListAsync();
}
