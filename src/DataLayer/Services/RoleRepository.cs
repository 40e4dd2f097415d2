/*
 * Untracked role reads by exact name, returning every role with that name.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class RoleRepository(OnlineEducationContext context) : CrudRepository<Role>(context), IRoleRepository
{
    public async Task<IEnumerable<Role>> GetByNameAsync(string name) =>
        await Set.AsNoTracking().Where(r => r.Name == name).ToListAsync();
}
