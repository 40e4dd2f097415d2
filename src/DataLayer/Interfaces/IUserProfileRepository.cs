/*
 * Adds user profile lookup by first name.
 */
using Models;

namespace DataLayer.Interfaces;

public interface IUserProfileRepository : ICrudRepository<UserProfile>
{
    Task<IEnumerable<UserProfile>> GetByFirstNameAsync(string firstName);
}
