/*
 * Defines two ways to record activity: LogAsync builds an entry from separate fields and returns
 * nothing, while CreateLogAsync stores an entry the caller built and returns it, or null.
 */
using DataLayer.Interfaces;
using Microsoft.AspNetCore.Http;
using Models;

namespace API.Services
{
    public interface IActivityLogService
    {
        Task LogAsync(
            string eventType,
            string? entityType = null,
            Guid? entityId = null,
            string? entityName = null,
            string? description = null,
            Guid? userId = null,
            Guid? clientInformationId = null,
            string? additionalData = null);

        Task<ActivityLog?> CreateLogAsync(ActivityLog log);
    }
}
