/*
 * Stores and serves precomputed analytics snapshots for students and courses, querying the EF Core
 * context directly. Reads return the newest active, unexpired snapshot for one entity. Creating a
 * snapshot first deactivates every active one for the same entity type and id and then inserts the
 * new one, so at most one active snapshot per entity is expected. Deletion is a soft delete that
 * only clears IsActive.
 */
using DataLayer;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;

namespace API.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class AnalyticsCacheController : ControllerBase
    {
        /// <summary>
        /// Used directly instead of through a repository, so the queries and soft-delete rules live
        /// in this class.
        /// </summary>
        private readonly OnlineEducationContext _context;
        private readonly ILogger<AnalyticsCacheController> _logger;

        public AnalyticsCacheController(OnlineEducationContext context, ILogger<AnalyticsCacheController> logger)
        {
            _context = context;
            _logger = logger;
        }

        [HttpGet("student/{studentId}")]
        public async Task<ActionResult<Models.AnalyticsCache>> GetStudentAnalytics(Guid studentId)
        {
            // A null ExpiresAt means the snapshot never expires; among matches, the newest
            // GeneratedAt wins, e.g. active rows generated at 09:00 and 10:00 return the 10:00
            // one.
            var analytics = await _context.AnalyticsCache
                .Where(c => c.EntityType == "Student" && 
                           c.EntityId == studentId && 
                           c.IsActive && 
                           (c.ExpiresAt == null || c.ExpiresAt > DateTime.UtcNow))
                .OrderByDescending(c => c.GeneratedAt)
                .FirstOrDefaultAsync();

            // Also reached when the only active rows have expired, since the expiry test is part
            // of the query.
            if (analytics == null)
            {
                return NotFound();
            }

            return analytics;
        }

        [HttpGet("course/{courseId}")]
        public async Task<ActionResult<Models.AnalyticsCache>> GetCourseAnalytics(Guid courseId)
        {
            var analytics = await _context.AnalyticsCache
                .Where(c => c.EntityType == "Course" && 
                           c.EntityId == courseId && 
                           c.IsActive && 
                           (c.ExpiresAt == null || c.ExpiresAt > DateTime.UtcNow))
                .OrderByDescending(c => c.GeneratedAt)
                .FirstOrDefaultAsync();

            if (analytics == null)
            {
                return NotFound();
            }

            return analytics;
        }

        [HttpPost]
        public async Task<ActionResult<Models.AnalyticsCache>> CreateAnalyticsCache(Models.AnalyticsCache analyticsCache)
        {
            // Deactivate old analytics of the same type and entity
            var oldAnalytics = await _context.AnalyticsCache
                .Where(c => c.EntityType == analyticsCache.EntityType && 
                           c.EntityId == analyticsCache.EntityId && 
                           c.IsActive)
                .ToListAsync();

            // The loaded rows are changed in memory; the changes are written only by the
            // SaveChangesAsync call below, together with the insert.
            foreach (var oldAnalytic in oldAnalytics)
            {
                oldAnalytic.IsActive = false;
                oldAnalytic.UpdatedAt = DateTime.UtcNow;
            }

            _context.AnalyticsCache.Add(analyticsCache);
            // One save writes the deactivations and the new row together, so a failure here leaves
            // the previous active snapshot unchanged.
            await _context.SaveChangesAsync();

            // The match is exact and case-sensitive: "Student" and "Course" get a Location
            // pointing at their read route, while any other value, including "student", gets a 201
            // with no Location.
            return analyticsCache.EntityType switch
            {
                "Student" => CreatedAtAction(nameof(GetStudentAnalytics), new { studentId = analyticsCache.EntityId }, analyticsCache),
                "Course" => CreatedAtAction(nameof(GetCourseAnalytics), new { courseId = analyticsCache.EntityId }, analyticsCache),
                _ => Created((string?)null, analyticsCache)
            };
        }

        /// <summary>
        /// Soft delete: matching rows remain in the table and are only marked inactive with a fresh
        /// UpdatedAt.
        /// </summary>
        [HttpDelete("{entityType}/{entityId}")]
        public async Task<IActionResult> DeleteAnalyticsCache(string entityType, Guid entityId)
        {
            var analytics = await _context.AnalyticsCache
                .Where(c => c.EntityType == entityType && 
                           c.EntityId == entityId && 
                           c.IsActive)
                .ToListAsync();

            foreach (var analytic in analytics)
            {
                analytic.IsActive = false;
                analytic.UpdatedAt = DateTime.UtcNow;
            }

            await _context.SaveChangesAsync();

            // Returns 204 even when no active rows matched, so repeating the call gives the same
            // result.
            return NoContent();
        }
    }
}
