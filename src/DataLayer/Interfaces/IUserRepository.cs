using Models;

namespace DataLayer.Interfaces;

public interface IUserRepository : ICrudRepository<User>
{
    Task<IEnumerable<User>> GetByUserNameAsync(string userName);
    Task<IEnumerable<User>> GetByEmailAsync(string email);
    /// <summary>The active user with this phone number, or null.</summary>
    Task<User?> GetByPhoneNumberAsync(string phoneNumber);
}
