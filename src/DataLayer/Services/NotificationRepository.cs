/*
 * Notification queries and writes: the reads are untracked and newest first, and read marking runs
 * as set-based updates in the database.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class NotificationRepository(OnlineEducationContext context) : CrudRepository<Notification>(context), INotificationRepository
{
    /// <summary>
    /// take caps the list at the newest take notifications.
    /// </summary>
    public async Task<IEnumerable<Notification>> GetByUserIdAsync(Guid userId, int take) =>
        await Set.AsNoTracking().Where(n => n.UserId == userId).OrderByDescending(n => n.CreatedAt).Take(take).ToListAsync();

    public async Task<IEnumerable<Notification>> GetUnreadByUserIdAsync(Guid userId) =>
        await Set.AsNoTracking().Where(n => n.UserId == userId && !n.IsRead).OrderByDescending(n => n.CreatedAt).ToListAsync();

    public Task<int> GetUnreadCountAsync(Guid userId) =>
        Set.CountAsync(n => n.UserId == userId && !n.IsRead);

    public async Task<int> CreateBulkNotificationsAsync(List<Notification> notifications)
    {
        Set.AddRange(notifications);
        // Returns the count of rows SaveChanges wrote.
        return await _context.SaveChangesAsync();
    }

    /// <summary>
    /// ExecuteUpdate skips the change tracker, so tracked notifications keep their old IsRead; the
    /// result is true when the id exists, even if it was already read.
    /// </summary>
    public async Task<bool> MarkAsReadAsync(Guid id) =>
        await Set.Where(n => n.Id == id).ExecuteUpdateAsync(s => s.SetProperty(n => n.IsRead, true)) > 0;

    public Task<int> MarkAllAsReadAsync(Guid userId) =>
        Set.Where(n => n.UserId == userId && !n.IsRead).ExecuteUpdateAsync(s => s.SetProperty(n => n.IsRead, true));
}
