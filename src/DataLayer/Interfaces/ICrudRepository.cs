namespace DataLayer.Interfaces;

public interface ICrudRepository<T> where T : class
{
    Task<IEnumerable<T>> GetAllAsync();
    Task<T?> GetByIdAsync(Guid id);
    Task<T> AddAsync(T entity);
    /// <summary>Saves the entity's values over the stored row; null when no row has its key.</summary>
    Task<T?> UpdateAsync(T entity);
    /// <summary>False when no row has the key.</summary>
    Task<bool> DeleteAsync(Guid id);
}
