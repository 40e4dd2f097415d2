/*
 * Exposes HTTP endpoints for instructor records under api/Instructor: list, fetch by id, create,
 * update, delete, and lookup by user id. Each action hands its work to the injected
 * IInstructorRepository in one awaited call. A null entity or false delete becomes 404, and any
 * other outcome becomes 200, 201 or 204. Any exception is caught inside the action and logged, and
 * the client gets a 500 with a fixed message instead of the exception details. Create stamps a new
 * Id and UTC timestamps before storing, and Update rejects a body whose Id differs from the route
 * id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DataLayer.Interfaces;
using Models;
using API.Utilities;

namespace API.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class InstructorController : ControllerBase
    {
        /// <summary>
        /// The only data source for every action; the controller keeps no other state between
        /// requests.
        /// </summary>
        private readonly IInstructorRepository _repository;
        private readonly ILogger<InstructorController> _logger;

        public InstructorController(IInstructorRepository repository, ILogger<InstructorController> logger)
        {
            _repository = repository;
            _logger = logger;
        }

        [HttpGet]
        public async Task<IActionResult> GetAll()
        {
            try
            {
                _logger.LogInformation("Retrieving all instructors");
                var instructors = await _repository.GetAllAsync();
                // Count() runs over the returned sequence before it is serialized; an empty result
                // logs 0 and still returns 200 with an empty array rather than 404.
                _logger.LogInformation("Successfully retrieved {Count} instructors", instructors.Count());
                return Ok(instructors);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving all instructors");
                return StatusCode(500, new { Error = "An error occurred while retrieving instructors" });
            }
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetById(Guid id)
        {
            try
            {
                _logger.LogInformation("Retrieving instructor by ID: {InstructorId}", id);
                var instructor = await _repository.GetByIdAsync(id);
                // A null from the repository is the only not-found signal and gives 404 with an
                // error naming the id; thrown exceptions go to the catch and give 500.
                if (instructor == null)
                {
                    _logger.LogWarning("Instructor not found with ID: {InstructorId}", id);
                    return NotFound(new { Error = $"Instructor with ID {id} not found" });
                }

                _logger.LogInformationWithObject("Instructor retrieved successfully", "Instructor", instructor);
                return Ok(instructor);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving instructor {InstructorId}", id);
                return StatusCode(500, new { Error = "An error occurred while retrieving the instructor" });
            }
        }

        [HttpPost]
        public async Task<IActionResult> Create(Instructor instructor)
        {
            try
            {
                // Logged before the fields below are assigned, so the logged Id and timestamps are
                // whatever the client sent.
                _logger.LogInformationWithObject("Creating new instructor", "Instructor", instructor);
                // Id, CreatedAt and UpdatedAt are overwritten here, so any client values for them
                // are ignored; the two timestamps come from separate DateTime.UtcNow reads and can
                // differ slightly.
                instructor.Id = Guid.NewGuid();
                instructor.CreatedAt = DateTime.UtcNow;
                instructor.UpdatedAt = DateTime.UtcNow;
                
                var created = await _repository.AddAsync(instructor);
                // A null here means nothing was stored, and the client gets a server error rather
                // than a client error.
                if (created == null)
                {
                    _logger.LogError("Failed to create instructor");
                    return StatusCode(500, new { Error = "Failed to create instructor" });
                }

                _logger.LogInformation("Instructor created successfully with ID: {InstructorId}, UserId: {UserId}", created.Id, created.UserId);
                // Returns 201 with a Location header built from the GetById route, e.g.
                // api/Instructor/{created.Id}, and the stored entity as the body.
                return CreatedAtAction(nameof(GetById), new { id = created.Id }, created);
            }
            catch (Exception ex)
            {
                _logger.LogErrorWithObject(ex, "Error creating instructor", "Instructor", instructor);
                return StatusCode(500, new { Error = "An error occurred while creating the instructor" });
            }
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> Update(Guid id, Instructor instructor)
        {
            // Checked before the try block, so it is not logged as an error: PUT api/Instructor/A
            // with a body Id of B returns 400 without calling the repository.
            if (id != instructor.Id)
            {
                _logger.LogWarning("ID mismatch in update request. URL ID: {UrlId}, Body ID: {BodyId}", id, instructor.Id);
                return BadRequest(new { Error = "ID mismatch" });
            }

            try
            {
                _logger.LogInformationWithObject("Updating instructor", "Instructor", instructor);
                // Only UpdatedAt is refreshed; CreatedAt and every other field go to the
                // repository exactly as sent in the body.
                instructor.UpdatedAt = DateTime.UtcNow;
                
                var updated = await _repository.UpdateAsync(instructor);
                if (updated == null)
                {
                    _logger.LogWarning("Instructor not found for update with ID: {InstructorId}", id);
                    return NotFound(new { Error = $"Instructor with ID {id} not found" });
                }

                _logger.LogInformation("Instructor updated successfully with ID: {InstructorId}", id);
                return Ok(updated);
            }
            catch (Exception ex)
            {
                _logger.LogErrorWithObject(ex, "Error updating instructor", "Instructor", instructor);
                return StatusCode(500, new { Error = "An error occurred while updating the instructor" });
            }
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(Guid id)
        {
            try
            {
                _logger.LogInformation("Attempting to delete instructor with ID: {InstructorId}", id);
                
                // DeleteAsync signals an absent row with false rather than an exception, which
                // maps to 404; true maps to 204 with no body.
                bool deleted = await _repository.DeleteAsync(id);
                if (!deleted)
                {
                    _logger.LogWarning("Instructor not found for deletion with ID: {InstructorId}", id);
                    return NotFound(new { Error = $"Instructor with ID {id} not found" });
                }

                _logger.LogInformation("Instructor deleted successfully with ID: {InstructorId}", id);
                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting instructor {InstructorId}", id);
                return StatusCode(500, new { Error = "An error occurred while deleting the instructor" });
            }
        }

        [HttpGet("ByUserId/{userId}")]
        public async Task<IActionResult> GetByUserId(Guid userId)
        {
            try
            {
                _logger.LogInformation("Retrieving instructor by user ID: {UserId}", userId);
                // The repository returns a sequence, so a user id with no instructor gives 200
                // with an empty array, not 404.
                var instructors = await _repository.GetByUserIdAsync(userId);
                _logger.LogInformation("Found {Count} instructors for user ID: {UserId}", instructors.Count(), userId);
                return Ok(instructors);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving instructor by user ID: {UserId}", userId);
                return StatusCode(500, new { Error = "An error occurred while retrieving instructor" });
            }
        }
    }
}
