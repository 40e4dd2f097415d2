/*
 * Activity log queries, each untracked and sorted newest first through the shared Newest query,
 * with one filter added per method.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class ActivityLogRepository(OnlineEducationContext context) : CrudRepository<ActivityLog>(context), IActivityLogRepository
{
    /// <summary>
    /// A Where placed after the OrderBy keeps the newest-first order in the SQL.
    /// </summary>
    private IQueryable<ActivityLog> Newest => Set.AsNoTracking().OrderByDescending(l => l.CreatedAt);

    public async Task<IEnumerable<ActivityLog>> GetByUserIdAsync(Guid userId) =>
        await Newest.Where(l => l.UserId == userId).ToListAsync();

    public async Task<IEnumerable<ActivityLog>> GetByEntityAsync(string entityType, Guid entityId) =>
        await Newest.Where(l => l.EntityType == entityType && l.EntityId == entityId).ToListAsync();

    public async Task<IEnumerable<ActivityLog>> GetByEventTypeAsync(string eventType) =>
        await Newest.Where(l => l.EventType == eventType).ToListAsync();

    /// <summary>
    /// Both ends of the range are inclusive.
    /// </summary>
    public async Task<IEnumerable<ActivityLog>> GetByDateRangeAsync(DateTime from, DateTime to) =>
        await Newest.Where(l => l.CreatedAt >= from && l.CreatedAt <= to).ToListAsync();

    /// <summary>
    /// Takes the newest count entries; a count of 0 gives an empty list.
    /// </summary>
    public async Task<IEnumerable<ActivityLog>> GetRecentAsync(int count) =>
        await Newest.Take(count).ToListAsync();
}
