/*
 * Adds activity log lookups by user, by entity type and id, by event type and by date range, plus
 * a newest-entries count, to the shared CRUD methods.
 */
using Models;

namespace DataLayer.Interfaces;

public interface IActivityLogRepository : ICrudRepository<ActivityLog>
{
    Task<IEnumerable<ActivityLog>> GetByUserIdAsync(Guid userId);
    Task<IEnumerable<ActivityLog>> GetByEntityAsync(string entityType, Guid entityId);
    Task<IEnumerable<ActivityLog>> GetByEventTypeAsync(string eventType);
    Task<IEnumerable<ActivityLog>> GetByDateRangeAsync(DateTime from, DateTime to);
    Task<IEnumerable<ActivityLog>> GetRecentAsync(int count);
}
