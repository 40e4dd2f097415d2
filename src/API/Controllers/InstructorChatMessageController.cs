using API.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using DataLayer;
using Models;

namespace API.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class InstructorChatMessageController : ControllerBase
    {
        /// <summary>
        /// Reads and writes go straight through the EF context, and every change is committed by
        /// SaveChangesAsync in the same request.
        /// </summary>
        private readonly OnlineEducationContext _context;
        private readonly ILogger<InstructorChatMessageController> _logger;

        public InstructorChatMessageController(
            OnlineEducationContext context,
            ILogger<InstructorChatMessageController> logger)
        {
            _context = context;
            _logger = logger;
        }

        [HttpGet]
        [Authorize(Roles = "Admin")]
        public async Task<ActionResult<IEnumerable<InstructorChatMessage>>> GetAll()
        {
            // Messages with IsActive false are soft-deleted and are excluded from every read in
            // this controller.
            var messages = await _context.InstructorChatMessages
                .Where(m => m.IsActive)
                .ToListAsync();

            return Ok(messages);
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<InstructorChatMessage>> GetById(Guid id)
        {
            var message = await _context.InstructorChatMessages.FindAsync(id);

            // An inactive message is reported as not found, the same as a missing id.
            if (message == null || !message.IsActive)
            {
                return NotFound();
            }

            return message;
        }

        [HttpGet("conversation/{instructorUserId}/{studentId}/{courseId}")]
        public async Task<ActionResult<IEnumerable<InstructorChatMessage>>> GetConversation(
            Guid instructorUserId, Guid studentId, Guid courseId)
        {
            // Conversations are sorted oldest first. The per-instructor and per-student lists
            // below are sorted newest first.
            var messages = await _context.InstructorChatMessages
                .Where(m => m.InstructorUserId == instructorUserId
                    && m.StudentId == studentId
                    && m.CourseId == courseId
                    && m.IsActive)
                .OrderBy(m => m.CreatedAt)
                .ToListAsync();

            return Ok(messages);
        }

        [HttpGet("instructor/{instructorUserId}")]
        public async Task<ActionResult<IEnumerable<InstructorChatMessage>>> GetByInstructor(Guid instructorUserId)
        {
            var messages = await _context.InstructorChatMessages
                .Where(m => m.InstructorUserId == instructorUserId && m.IsActive)
                .OrderByDescending(m => m.CreatedAt)
                .ToListAsync();

            return Ok(messages);
        }

        [HttpGet("student/{studentId}")]
        public async Task<ActionResult<IEnumerable<InstructorChatMessage>>> GetByStudent(Guid studentId)
        {
            var messages = await _context.InstructorChatMessages
                .Where(m => m.StudentId == studentId && m.IsActive)
                .OrderByDescending(m => m.CreatedAt)
                .ToListAsync();

            return Ok(messages);
        }

        [HttpPost]
        public async Task<ActionResult<InstructorChatMessage>> Post(InstructorChatMessage message)
        {
            // The sender is the participant of the role they send as.
            if (!User.IsUser(message.SenderRole == "Instructor" ? message.InstructorUserId : message.StudentId))
            {
                return Forbid();
            }

            // Id, CreatedAt and IsActive are always set by the server, overriding client values.
            message.Id = Guid.NewGuid();
            message.CreatedAt = DateTime.UtcNow;
            message.IsActive = true;

            // Any SenderRole other than exactly "Instructor" is treated as the student, both in
            // the sender check and here. The sender's own read flag is set so their message never
            // shows as unread to them.
            if (message.SenderRole == "Instructor")
            {
                message.IsReadByInstructor = true;
            }
            else
            {
                message.IsReadByStudent = true;
            }

            _context.InstructorChatMessages.Add(message);
            await _context.SaveChangesAsync();

            return CreatedAtAction(nameof(GetById), new { id = message.Id }, message);
        }

        [HttpPut("{id}/markread")]
        public async Task<IActionResult> MarkRead(Guid id, [FromQuery] string readerRole)
        {
            var message = await _context.InstructorChatMessages.FindAsync(id);

            if (message == null || !message.IsActive)
            {
                return NotFound();
            }

            // Any readerRole other than exactly "Instructor", including a missing one, sets the
            // student flag.
            if (readerRole == "Instructor")
            {
                message.IsReadByInstructor = true;
            }
            else
            {
                message.IsReadByStudent = true;
            }

            await _context.SaveChangesAsync();

            return NoContent();
        }

        [HttpPut("markread-conversation")]
        public async Task<IActionResult> MarkConversationRead(
            [FromQuery] Guid instructorUserId, [FromQuery] Guid studentId, [FromQuery] Guid courseId,
            [FromQuery] string readerRole)
        {
            // This uses the same filter as GetConversation. All flags are committed in one
            // SaveChangesAsync, and an empty match still returns 204.
            var messages = await _context.InstructorChatMessages
                .Where(m => m.InstructorUserId == instructorUserId
                    && m.StudentId == studentId
                    && m.CourseId == courseId
                    && m.IsActive)
                .ToListAsync();

            foreach (var msg in messages)
            {
                if (readerRole == "Instructor")
                {
                    msg.IsReadByInstructor = true;
                }
                else
                {
                    msg.IsReadByStudent = true;
                }
            }

            await _context.SaveChangesAsync();

            return NoContent();
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(Guid id)
        {
            var message = await _context.InstructorChatMessages.FindAsync(id);
            // Inactive messages are found here too, so deleting an already deleted message
            // succeeds again.
            if (message == null)
            {
                return NotFound();
            }

            // Either participant or an Admin may delete.
            if (!User.IsUser(message.InstructorUserId) && !User.IsUser(message.StudentId) && !User.IsInRole("Admin"))
            {
                return Forbid();
            }

            // This is a soft delete: the row stays in place and is hidden by the IsActive filters.
            message.IsActive = false;
            await _context.SaveChangesAsync();

            return NoContent();
        }
    }
}
