/*
 * Exposes activity-log records over HTTP to authenticated callers, with lookups by id, user,
 * entity, event type, date range and recency. Every read goes straight to the repository, while
 * creation goes through the activity-log service. Each action wraps its work in a try/catch that
 * logs the exception with structured placeholders and returns a generic 500 message, so exception
 * details never reach the response body.
 */
using DataLayer.Interfaces;
using API.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

namespace API.Controllers
{
    /// <summary>
    /// [Authorize] on the class covers every action, and [ApiController] rejects bound values that
    /// fail model validation with a 400 before the action body runs.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class ActivityLogController : ControllerBase
    {
        /// <summary>
        /// Serves every read endpoint; writes never use it directly.
        /// </summary>
        private readonly IActivityLogRepository _repository;
        /// <summary>
        /// Used only by Create, so any extra processing on new logs happens in the service rather
        /// than here.
        /// </summary>
        private readonly IActivityLogService _activityLogService;
        private readonly ILogger<ActivityLogController> _logger;

        public ActivityLogController(
            IActivityLogRepository repository,
            IActivityLogService activityLogService,
            ILogger<ActivityLogController> logger)
        {
            _repository = repository;
            _activityLogService = activityLogService;
            _logger = logger;
        }

        [HttpGet]
        public async Task<IActionResult> GetAll()
        {
            // The try/catch turns any failure into a 500 with a fixed message; the exception
            // itself goes only to the log.
            try
            {
                _logger.LogInformation("Retrieving all activity logs");
                var logs = await _repository.GetAllAsync();
                return Ok(logs);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving all activity logs");
                return StatusCode(500, new { message = "An error occurred while retrieving activity logs" });
            }
        }

        /// <summary>
        /// The route has no guid constraint, so a non-Guid id fails model binding and gets a 400
        /// rather than a 404 from a route miss.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetById(Guid id)
        {
            try
            {
                var log = await _repository.GetByIdAsync(id);
                // A missing record is a normal 404 carrying the requested id, not an error, so
                // nothing is logged.
                if (log == null)
                {
                    return NotFound(new { message = $"Activity log with ID {id} not found" });
                }
                return Ok(log);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving activity log {Id}", id);
                return StatusCode(500, new { message = "An error occurred while retrieving the activity log" });
            }
        }

        [HttpPost]
        public async Task<IActionResult> Create(Models.ActivityLog log)
        {
            try
            {
                // A null result from the service is treated as a failed insert and reported as a
                // 500 even though no exception was thrown.
                var created = await _activityLogService.CreateLogAsync(log);
                if (created == null)
                {
                    return StatusCode(500, new { message = "Failed to create activity log" });
                }

                // Returns 201 with a Location header built from the GetById route and the new Id,
                // so the value comes from the created record, not the request body.
                return CreatedAtAction(nameof(GetById), new { id = created.Id }, created);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating activity log");
                return StatusCode(500, new { message = "An error occurred while creating the activity log" });
            }
        }

        [HttpGet("user/{userId}")]
        public async Task<IActionResult> GetByUserId(Guid userId)
        {
            try
            {
                _logger.LogInformation("Retrieving activity logs for user {UserId}", userId);
                var logs = await _repository.GetByUserIdAsync(userId);
                return Ok(logs);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving activity logs for user {UserId}", userId);
                return StatusCode(500, new { message = "An error occurred while retrieving activity logs" });
            }
        }

        /// <summary>
        /// Both route values are passed to the repository unchanged; how entityType is matched,
        /// including letter case, depends on the repository.
        /// </summary>
        [HttpGet("entity/{entityType}/{entityId}")]
        public async Task<IActionResult> GetByEntity(string entityType, Guid entityId)
        {
            try
            {
                _logger.LogInformation("Retrieving activity logs for {EntityType} {EntityId}", entityType, entityId);
                var logs = await _repository.GetByEntityAsync(entityType, entityId);
                return Ok(logs);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving activity logs for {EntityType} {EntityId}", entityType, entityId);
                return StatusCode(500, new { message = "An error occurred while retrieving activity logs" });
            }
        }

        [HttpGet("eventtype/{eventType}")]
        public async Task<IActionResult> GetByEventType(string eventType)
        {
            try
            {
                _logger.LogInformation("Retrieving activity logs for event type {EventType}", eventType);
                var logs = await _repository.GetByEventTypeAsync(eventType);
                return Ok(logs);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving activity logs for event type {EventType}", eventType);
                return StatusCode(500, new { message = "An error occurred while retrieving activity logs" });
            }
        }

        /// <summary>
        /// Both bounds come from the query string and are forwarded unchanged, so whether the ends
        /// are inclusive is decided by the repository.
        /// </summary>
        [HttpGet("daterange")]
        public async Task<IActionResult> GetByDateRange([FromQuery] DateTime from, [FromQuery] DateTime to)
        {
            try
            {
                _logger.LogInformation("Retrieving activity logs from {From} to {To}", from, to);
                var logs = await _repository.GetByDateRangeAsync(from, to);
                return Ok(logs);
            }
            catch (Exception ex)
            {
                // Unlike the information log above, this error entry does not record the requested
                // bounds.
                _logger.LogError(ex, "Error retrieving activity logs for date range");
                return StatusCode(500, new { message = "An error occurred while retrieving activity logs" });
            }
        }

        [HttpGet("recent")]
        public async Task<IActionResult> GetRecent([FromQuery] int count = 100)
        {
            try
            {
                // count is 100 when the query omits it and is forwarded with no range check, so
                // zero or negative values reach the repository as sent.
                _logger.LogInformation("Retrieving {Count} recent activity logs", count);
                var logs = await _repository.GetRecentAsync(count);
                return Ok(logs);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving recent activity logs");
                return StatusCode(500, new { message = "An error occurred while retrieving activity logs" });
            }
        }
    }
}
