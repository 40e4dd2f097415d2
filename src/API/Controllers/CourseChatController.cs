/*
 * Serves REST endpoints over the CourseChats set of the EF Core context, using soft deletion. Rows
 * are never erased; they are only flagged inactive, and every read filters inactive rows out.
 * Reads and writes go straight through the injected context. The history, clear and edit endpoints
 * pass only when the IsUser extension matches the student id or the caller has the Admin role.
 * Create sets id, time and active state on the server. Edit copies owner, time and state back from
 * the stored row before saving.
 */
using API.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using DataLayer;
using Models;

namespace API.Controllers
{
    /// <summary>
    /// The class-level Authorize requires an authenticated caller on every action, and only the
    /// full listing also demands the Admin role.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class CourseChatController : ControllerBase
    {
        private readonly OnlineEducationContext _context;
        private readonly ILogger<CourseChatController> _logger;

        public CourseChatController(OnlineEducationContext context, ILogger<CourseChatController> logger)
        {
            _context = context;
            _logger = logger;
        }

        // GET: api/CourseChat
        [HttpGet]
        [Authorize(Roles = "Admin")]
        public async Task<ActionResult<IEnumerable<CourseChat>>> GetCourseChats()
        {
            // Returns only active rows, with no ordering, unlike the history endpoint.
            var courseChats = await _context.CourseChats
                .Where(x => x.IsActive)
                .ToListAsync();
            return Ok(courseChats);
        }

        // GET: api/CourseChat/{id}
        [HttpGet("{id}")]
        public async Task<ActionResult<CourseChat>> GetCourseChat(Guid id)
        {
            // FindAsync looks up by primary key, and an inactive row answers 404 exactly like a
            // missing one, so soft-deleted messages appear gone.
            var courseChat = await _context.CourseChats.FindAsync(id);
            if (courseChat == null || !courseChat.IsActive)
            {
                return NotFound();
            }
            return courseChat;
        }

        // GET: api/CourseChat/course/{courseId}/student/{studentId}
        [HttpGet("course/{courseId}/student/{studentId}")]
        public async Task<ActionResult<IEnumerable<CourseChat>>> GetCourseChatHistory(Guid courseId, Guid studentId)
        {
            // Anyone but the route's student or an admin gets 403 before the query runs, even when
            // no chats exist.
            if (!User.IsUser(studentId) && !User.IsInRole("Admin"))
            {
                return Forbid();
            }

            // Ordered oldest first by CreatedAt so the history reads as a conversation; when
            // nothing matches, the result is 200 with an empty list.
            var courseChats = await _context.CourseChats
                .Where(cc => cc.CourseId == courseId && cc.StudentId == studentId && cc.IsActive)
                .OrderBy(cc => cc.CreatedAt)
                .ToListAsync();
            
            return Ok(courseChats);
        }

        // POST: api/CourseChat
        [HttpPost]
        public async Task<ActionResult<CourseChat>> PostCourseChat(CourseChat courseChat)
        {
            // Any client-supplied Id, CreatedAt or IsActive is overwritten, and each post gets a
            // fresh Guid, so posting the same body twice stores two messages.
            courseChat.Id = Guid.NewGuid();
            courseChat.CreatedAt = DateTime.UtcNow;
            courseChat.IsActive = true;
            
            _context.CourseChats.Add(courseChat);
            await _context.SaveChangesAsync();
            
            // Answers 201 with a Location header that points at GetCourseChat for the new id.
            return CreatedAtAction(nameof(GetCourseChat), new { id = courseChat.Id }, courseChat);
        }

        // PUT: api/CourseChat/{id}
        [HttpPut("{id}")]
        public async Task<IActionResult> PutCourseChat(Guid id, CourseChat courseChat)
        {
            // A route id that differs from the body id is rejected with 400 before any database
            // access.
            if (id != courseChat.Id)
            {
                return BadRequest();
            }

            // Only the student who wrote it (or an admin) edits a message; its owner, time and state stay.
            var stored = await _context.CourseChats.AsNoTracking().FirstOrDefaultAsync(cc => cc.Id == id);
            if (stored == null)
            {
                return NotFound();
            }
            if (!User.IsUser(stored.StudentId) && !User.IsInRole("Admin"))
            {
                return Forbid();
            }
            (courseChat.StudentId, courseChat.CreatedAt, courseChat.IsActive) = (stored.StudentId, stored.CreatedAt, stored.IsActive);

            // Marking the entity Modified writes every column from the body. This attach works
            // only because the stored row was read with AsNoTracking; otherwise the context would
            // already track an entity with this key and throw.
            _context.Entry(courseChat).State = EntityState.Modified;
            
            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // If the row is gone when the concurrency exception fires, the result is 404; in
                // any other case the exception is rethrown.
                if (!CourseChatExists(id))
                {
                    return NotFound();
                }
                throw;
            }

            return NoContent();
        }

        // DELETE: api/CourseChat/{id}
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteCourseChat(Guid id)
        {
            // Unlike the reads, this finds an already inactive row and answers 204 again, so
            // repeating the delete gives the same result.
            var courseChat = await _context.CourseChats.FindAsync(id);
            if (courseChat == null)
            {
                return NotFound();
            }

            // Soft delete - set IsActive to false instead of deleting
            courseChat.IsActive = false;
            // FindAsync returned a tracked entity, so change tracking picks up the flag change
            // without an explicit Update call.
            await _context.SaveChangesAsync();

            return NoContent();
        }

        // DELETE: api/CourseChat/course/{courseId}/student/{studentId}
        [HttpDelete("course/{courseId}/student/{studentId}")]
        public async Task<IActionResult> ClearCourseChatHistory(Guid courseId, Guid studentId)
        {
            if (!User.IsUser(studentId) && !User.IsInRole("Admin"))
            {
                return Forbid();
            }

            // Only active rows are loaded and flipped, and one SaveChangesAsync writes them all;
            // with no matches it still returns 204.
            var courseChats = await _context.CourseChats
                .Where(cc => cc.CourseId == courseId && cc.StudentId == studentId && cc.IsActive)
                .ToListAsync();
            
            foreach (var chat in courseChats)
            {
                chat.IsActive = false;
            }
            
            await _context.SaveChangesAsync();
            return NoContent();
        }

        private bool CourseChatExists(Guid id)
        {
            // Any row with the id counts, active or not, and the query runs synchronously.
            return _context.CourseChats.Any(e => e.Id == id);
        }
    }
}
