using System.Security.Claims;
using DataLayer.Interfaces;
using Models;

namespace API.Services;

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

    /// <summary>Persists a fully-populated ActivityLog object directly.</summary>
    Task<ActivityLog> CreateLogAsync(ActivityLog log);
}
