/*
 * Adds role lookup by name, returning every role that has it.
 */
using Models;

namespace DataLayer.Interfaces;

public interface IRoleRepository : ICrudRepository<Role>
{
    Task<IEnumerable<Role>> GetByNameAsync(string name);
}
