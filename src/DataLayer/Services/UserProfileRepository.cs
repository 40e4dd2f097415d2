/*
 * Finds user profiles whose first name exactly equals the given text, untracked. Profiles with
 * IsActive off are included.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class UserProfileRepository(OnlineEducationContext context) : CrudRepository<UserProfile>(context), IUserProfileRepository
{
    public async Task<IEnumerable<UserProfile>> GetByFirstNameAsync(string firstName) =>
        await Set.AsNoTracking().Where(p => p.FirstName == firstName).ToListAsync();
}
