/*
 * Generic repository the specific ones inherit: reads are untracked, writes save at once, and the
 * primary key is found from the model, so one class serves every entity whose key is a single
 * Guid.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace DataLayer.Services;

public class CrudRepository<T> : ICrudRepository<T> where T : class
{
    /// <summary>
    /// Protected so subclasses can save or run their own queries on the same context.
    /// </summary>
    protected readonly OnlineEducationContext _context;

    public CrudRepository(OnlineEducationContext context)
    {
        _context = context;
    }

    protected DbSet<T> Set => _context.Set<T>();

    /// <summary>
    /// First key property from the model, for example UserId for UserProfile.
    /// </summary>
    private IProperty Key => _context.Model.FindEntityType(typeof(T))!.FindPrimaryKey()!.Properties[0];

    public async Task<IEnumerable<T>> GetAllAsync() => await Set.AsNoTracking().ToListAsync();

    // Not tracked, so that a request can compare what it loaded with what it saves.
    public async Task<T?> GetByIdAsync(Guid id)
    {
        var key = Key.Name;
        return await Set.AsNoTracking().FirstOrDefaultAsync(e => EF.Property<Guid>(e, key) == id);
    }

    public async Task<T> AddAsync(T entity)
    {
        Set.Add(entity);
        await _context.SaveChangesAsync();
        return entity;
    }

    public async Task<T?> UpdateAsync(T entity)
    {
        // Find returns a tracked row, and SetValues copies the passed entity's property values
        // onto it, so an untracked entity can be saved without being attached.
        var stored = await Set.FindAsync(Key.PropertyInfo!.GetValue(entity));
        if (stored == null) return null;

        _context.Entry(stored).CurrentValues.SetValues(entity);
        await _context.SaveChangesAsync();
        return stored;
    }

    public async Task<bool> DeleteAsync(Guid id)
    {
        var stored = await Set.FindAsync(id);
        if (stored == null) return false;

        Set.Remove(stored);
        await _context.SaveChangesAsync();
        return true;
    }
}
