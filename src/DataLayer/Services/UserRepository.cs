/*
 * Looks up users by user name, email or phone number, without change tracking. The name and email
 * lookups return lists and include inactive users.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class UserRepository(OnlineEducationContext context) : CrudRepository<User>(context), IUserRepository
{
    public async Task<IEnumerable<User>> GetByUserNameAsync(string userName) =>
        await Set.AsNoTracking().Where(u => u.UserName == userName).ToListAsync();

    public async Task<IEnumerable<User>> GetByEmailAsync(string email) =>
        await Set.AsNoTracking().Where(u => u.Email == email).ToListAsync();

    /// <summary>
    /// Only active users match. The first match is returned, or null when there is none.
    /// </summary>
    public async Task<User?> GetByPhoneNumberAsync(string phoneNumber) =>
        await Set.AsNoTracking().FirstOrDefaultAsync(u => u.PhoneNumber == phoneNumber && u.IsActive);
}
