/*
 * Records activity entries through IActivityLogRepository and stamps each with the IP address and
 * user agent of the current HTTP request. LogAsync builds a new ActivityLog from separate fields
 * and returns nothing. CreateLogAsync completes an entry the caller built, filling only the fields
 * left blank, and returns what the repository gives back. Both catch every exception and log it,
 * so a failed write never reaches the caller: LogAsync just returns, and CreateLogAsync returns
 * null.
 */
using DataLayer.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Models;

namespace API.Services
{
    public class ActivityLogService(
        IActivityLogRepository repository,
        IHttpContextAccessor httpContextAccessor,
        ILogger<ActivityLogService> logger) : IActivityLogService
    {
        private readonly IActivityLogRepository _repository = repository;
        private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
        private readonly ILogger<ActivityLogService> _logger = logger;

        public async Task LogAsync(
            string eventType,
            string? entityType = null,
            Guid? entityId = null,
            string? entityName = null,
            string? description = null,
            Guid? userId = null,
            Guid? clientInformationId = null,
            string? additionalData = null)
        {
            try
            {
                var httpContext = _httpContextAccessor.HttpContext;
                // When there is no current request, the null-conditional chain leaves both the
                // address and the user agent null.
                var ipAddress = httpContext?.Connection.RemoteIpAddress?.ToString();
                var userAgent = httpContext?.Request.Headers.UserAgent.ToString();

                // A missing client id falls back to PreloadedData.DefaultClientId, while a missing
                // user id stays null.
                var log = new ActivityLog
                {
                    Id = Guid.NewGuid(),
                    ClientInformationId = clientInformationId ?? PreloadedData.DefaultClientId,
                    UserId = userId,
                    EventType = eventType,
                    EntityType = entityType,
                    EntityId = entityId,
                    EntityName = entityName,
                    Description = description,
                    IpAddress = ipAddress,
                    UserAgent = userAgent,
                    AdditionalData = additionalData,
                    CreatedAt = DateTime.UtcNow
                };

                await _repository.AddAsync(log);
                // This runs only when AddAsync finished without throwing, so it confirms an entry
                // that was stored.
                _logger.LogInformation(
                    "Activity logged: {EventType} | Entity: {EntityType} {EntityId} | User: {UserId}",
                    eventType, entityType, entityId, userId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to log activity event {EventType}", eventType);
                // Don't throw — activity logging should not break the main operation
            }
        }

        public async Task<ActivityLog?> CreateLogAsync(ActivityLog log)
        {
            try
            {
                // This changes the caller's own object: an empty Id gets a fresh Guid and an unset
                // CreatedAt (DateTime's default) gets the current UTC time, while values already
                // set are kept.
                if (log.Id == Guid.Empty)
                {
                    log.Id = Guid.NewGuid();
                }

                if (log.CreatedAt == default)
                {
                    log.CreatedAt = DateTime.UtcNow;
                }

                var httpContext = _httpContextAccessor.HttpContext;
                // IP and user agent come from the request only when the caller left them null or
                // empty, so values the caller supplied win.
                if (string.IsNullOrEmpty(log.IpAddress))
                {
                    log.IpAddress = httpContext?.Connection.RemoteIpAddress?.ToString();
                }

                if (string.IsNullOrEmpty(log.UserAgent))
                {
                    log.UserAgent = httpContext?.Request.Headers.UserAgent.ToString();
                }

                var result = await _repository.AddAsync(log);
                return result;
            }
            catch (Exception ex)
            {
                // Null tells the caller the write failed; the exception is logged here and not
                // rethrown.
                _logger.LogError(ex, "Failed to create activity log");
                return null;
            }
        }
    }
}
