/*
 * Adds lookup of the tests in a module.
 */
using Models;

namespace DataLayer.Interfaces;

public interface ITestRepository : ICrudRepository<Test>
{
    Task<IEnumerable<Test>> GetByModuleIdAsync(Guid moduleId);
}
