/*
 * Exposes notification storage under api/Notification: CRUD by id, per-user listing, unread
 * queries, read marking and bulk creation. Each action makes one call on INotificationRepository.
 * Per-user routes first require the caller to be the user in the route or to hold the Admin role,
 * and otherwise return 403. There is no try/catch here, so repository exceptions reach the ASP.NET
 * Core pipeline rather than being turned into a fixed 500 body.
 */
using API.Extensions;
using DataLayer.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models;

namespace API.Controllers
{

    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class NotificationController : ControllerBase
    {
        /// <summary>
        /// Every action reads or writes through this repository only.
        /// </summary>
        private readonly INotificationRepository _repo;
        private readonly ILogger<NotificationController> _logger;

        public NotificationController(INotificationRepository repo, ILogger<NotificationController> logger)
        {
            _repo = repo;
            _logger = logger;
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<Notification>>> GetAll()
        {
            var items = await _repo.GetAllAsync();
            return Ok(items);
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<Notification>> GetById(Guid id)
        {
            var item = await _repo.GetByIdAsync(id);
            if (item == null)
            {
                return NotFound();
            }

            return Ok(item);
        }

        [HttpGet("user/{userId}")]
        public async Task<ActionResult<IEnumerable<Notification>>> GetByUser(Guid userId, [FromQuery] int take = 20)
        {
            // Either condition is enough: a caller who is not the user named in the route gets
            // through only with the Admin role, and Forbid() produces the scheme's forbid
            // response.
            if (!User.IsUser(userId) && !User.IsInRole("Admin"))
            {
                return Forbid();
            }

            // The take value comes from the query string and is 20 when absent, so
            // user/{id}?take=5 passes 5 to the repository.
            var items = await _repo.GetByUserIdAsync(userId, take);
            return Ok(items);
        }

        [HttpGet("user/{userId}/unread")]
        public async Task<ActionResult<IEnumerable<Notification>>> GetUnreadByUser(Guid userId)
        {
            if (!User.IsUser(userId) && !User.IsInRole("Admin"))
            {
                return Forbid();
            }

            // Uses the same user-or-Admin check as the other user-scoped routes before reading.
            var items = await _repo.GetUnreadByUserIdAsync(userId);
            return Ok(items);
        }

        [HttpGet("user/{userId}/unreadcount")]
        public async Task<ActionResult<int>> GetUnreadCount(Guid userId)
        {
            if (!User.IsUser(userId) && !User.IsInRole("Admin"))
            {
                return Forbid();
            }

            // Returns the bare integer from the repository as the response body.
            var count = await _repo.GetUnreadCountAsync(userId);
            return Ok(count);
        }

        [HttpPost]
        public async Task<ActionResult<Notification>> Create([FromBody] Notification item)
        {
            // A null result becomes 400 with a plain string body, where the other controllers here
            // answer 500.
            var created = await _repo.AddAsync(item);
            if (created == null)
            {
                return BadRequest("Failed to create notification.");
            }

            return CreatedAtAction(nameof(GetById), new { id = created.Id }, created);
        }

        [HttpPost("bulk")]
        public async Task<ActionResult<int>> CreateBulk([FromBody] List<Notification> items)
        {
            // The whole list goes to the repository in one call; the response is only the count it
            // returns.
            var count = await _repo.CreateBulkNotificationsAsync(items);
            return Ok(count);
        }

        [HttpPut("{id}/read")]
        public async Task<IActionResult> MarkAsRead(Guid id)
        {
            // False maps to 404 and true to 204 with no body.
            var ok = await _repo.MarkAsReadAsync(id);
            if (!ok)
            {
                return NotFound();
            }

            return NoContent();
        }

        [HttpPut("user/{userId}/readall")]
        public async Task<ActionResult<int>> MarkAllAsRead(Guid userId)
        {
            if (!User.IsUser(userId) && !User.IsInRole("Admin"))
            {
                return Forbid();
            }

            // The response is the count the repository reports for this user.
            var count = await _repo.MarkAllAsReadAsync(userId);
            return Ok(count);
        }

        [HttpPut("{id}")]
        public async Task<ActionResult<Notification>> Update(Guid id, [FromBody] Notification item)
        {
            // The route id overwrites the body Id instead of being compared with it, so a
            // different body Id is replaced rather than rejected.
            item.Id = id;
            var updated = await _repo.UpdateAsync(item);
            if (updated == null)
            {
                return NotFound();
            }

            return Ok(updated);
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(Guid id)
        {
            // False maps to 404, true to 204.
            var ok = await _repo.DeleteAsync(id);
            if (!ok)
            {
                return NotFound();
            }

            return NoContent();
        }
    }
}
