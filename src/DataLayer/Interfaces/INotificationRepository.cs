/*
 * Adds per-user notification reads, unread counts, a batch insert, and read marking for one
 * notification or for all of a user's.
 */
using Models;

namespace DataLayer.Interfaces;

public interface INotificationRepository : ICrudRepository<Notification>
{
    Task<IEnumerable<Notification>> GetByUserIdAsync(Guid userId, int take);
    Task<IEnumerable<Notification>> GetUnreadByUserIdAsync(Guid userId);
    Task<int> GetUnreadCountAsync(Guid userId);
    Task<int> CreateBulkNotificationsAsync(List<Notification> notifications);
    Task<bool> MarkAsReadAsync(Guid id);
    Task<int> MarkAllAsReadAsync(Guid userId);
}
