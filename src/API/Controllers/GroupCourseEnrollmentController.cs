/*
 * Exposes group-to-course enrollment records over HTTP, with reads, create, update and delete.
 * Each action calls the enrollment repository and turns its result into an HTTP response. Create
 * also uses the student group repository to confirm that the group exists. It then checks for an
 * active enrollment of the same group and course before stamping server-side values. Each action
 * catches any exception, logs it with the relevant ids and returns a 500 with a fixed message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DataLayer.Interfaces;
using Models;

namespace API.Controllers
{
    /// <summary>
    /// This class-level attribute means every action needs an authenticated user, and the role
    /// attributes on the write actions add to it, so a caller must pass both checks.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class GroupCourseEnrollmentController : ControllerBase
    {
        private readonly IGroupCourseEnrollmentRepository _repository;
        /// <summary>
        /// Only Create uses this repository, to reject enrollments whose StudentGroupId matches no
        /// group.
        /// </summary>
        private readonly IStudentGroupRepository _groupRepository;
        private readonly ILogger<GroupCourseEnrollmentController> _logger;

        public GroupCourseEnrollmentController(
            IGroupCourseEnrollmentRepository repository,
            IStudentGroupRepository groupRepository,
            ILogger<GroupCourseEnrollmentController> logger)
        {
            _repository = repository;
            _groupRepository = groupRepository;
            _logger = logger;
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<GroupCourseEnrollment>>> GetAll()
        {
            try
            {
                var enrollments = await _repository.GetAllAsync();
                return Ok(enrollments);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving all group course enrollments");
                // The response body is a fixed string, so exception details go only to the log and
                // never to the client.
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<GroupCourseEnrollment>> GetById(Guid id)
        {
            try
            {
                var enrollment = await _repository.GetByIdAsync(id);
                if (enrollment == null)
                {
                    return NotFound($"Group course enrollment with ID {id} not found");
                }
                return Ok(enrollment);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving group course enrollment {Id}", id);
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpGet("course/{courseId}")]
        public async Task<ActionResult<IEnumerable<GroupCourseEnrollment>>> GetByCourse(Guid courseId)
        {
            try
            {
                // No null or empty check follows, so a course with no enrollments returns 200 with
                // whatever the repository yields, not a 404.
                var enrollments = await _repository.GetActiveByCourseIdAsync(courseId);
                return Ok(enrollments);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving enrollments for course {CourseId}", courseId);
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpGet("group/{groupId}")]
        public async Task<ActionResult<IEnumerable<GroupCourseEnrollment>>> GetByGroup(Guid groupId)
        {
            try
            {
                var enrollments = await _repository.GetActiveByGroupIdAsync(groupId);
                return Ok(enrollments);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving enrollments for group {GroupId}", groupId);
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpGet("group/{groupId}/course/{courseId}")]
        public async Task<ActionResult<GroupCourseEnrollment>> GetByGroupAndCourse(Guid groupId, Guid courseId)
        {
            try
            {
                // The controller does not filter on IsActive here, so an inactive record is still
                // returned. Create calls the same method and checks IsActive itself.
                var enrollment = await _repository.GetByGroupAndCourseAsync(groupId, courseId);
                if (enrollment == null)
                {
                    return NotFound($"No enrollment found for group {groupId} and course {courseId}");
                }
                return Ok(enrollment);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving enrollment for group {GroupId} and course {CourseId}", groupId, courseId);
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpPost]
        [Authorize(Roles = "Admin,Instructor")]
        public async Task<ActionResult<GroupCourseEnrollment>> Create([FromBody] GroupCourseEnrollment enrollment)
        {
            try
            {
                // With ApiController, an invalid model is normally rejected with 400 before the
                // action runs, so this branch matters only if that automatic check is turned off.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Check if group exists
                var group = await _groupRepository.GetByIdAsync(enrollment.StudentGroupId);
                // A missing group gives 404 rather than 400, even though the bad id came from the
                // request body.
                if (group == null)
                {
                    return NotFound($"Student group with ID {enrollment.StudentGroupId} not found");
                }

                // Check if already enrolled
                var existingEnrollment = await _repository.GetByGroupAndCourseAsync(enrollment.StudentGroupId, enrollment.CourseId);
                // Only an active match blocks creation. If group G and course C have an inactive
                // record, a second record for G and C is added with a new Id, and the old one is
                // left in place.
                if (existingEnrollment != null && existingEnrollment.IsActive)
                {
                    return BadRequest("This group is already enrolled in this course");
                }

                // These values overwrite anything the client sent for Id, EnrolledAt and IsActive.
                // The CourseId is not checked for existence here.
                enrollment.Id = Guid.NewGuid();
                enrollment.EnrolledAt = DateTime.UtcNow;
                enrollment.IsActive = true;

                var createdEnrollment = await _repository.AddAsync(enrollment);
                if (createdEnrollment == null)
                {
                    return StatusCode(500, "Failed to create group course enrollment");
                }

                // This returns 201 with a Location header built from the GetById route and the new
                // Id.
                return CreatedAtAction(nameof(GetById), new { id = createdEnrollment.Id }, createdEnrollment);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating group course enrollment");
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpPut("{id}")]
        [Authorize(Roles = "Admin,Instructor")]
        public async Task<ActionResult<GroupCourseEnrollment>> Update(Guid id, [FromBody] GroupCourseEnrollment enrollment)
        {
            try
            {
                // The route id must equal the body Id, so a mismatch gets a 400 before any data
                // access.
                if (id != enrollment.Id)
                {
                    return BadRequest("ID mismatch");
                }

                // The fetched record is used only as an existence check. The client's body is
                // passed whole to UpdateAsync, so EnrolledAt, IsActive and the group and course
                // ids take whatever the body holds. Nothing is stamped and no duplicate check
                // runs, unlike in Create.
                var existing = await _repository.GetByIdAsync(id);
                if (existing == null)
                {
                    return NotFound($"Group course enrollment with ID {id} not found");
                }

                var updatedEnrollment = await _repository.UpdateAsync(enrollment);
                if (updatedEnrollment == null)
                {
                    return StatusCode(500, "Failed to update group course enrollment");
                }

                return Ok(updatedEnrollment);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating group course enrollment {Id}", id);
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpDelete("{id}")]
        [Authorize(Roles = "Admin,Instructor")]
        public async Task<IActionResult> Delete(Guid id)
        {
            try
            {
                // No lookup comes first, so a false result from DeleteAsync is the only signal for
                // a 404.
                var success = await _repository.DeleteAsync(id);
                if (!success)
                {
                    return NotFound($"Group course enrollment with ID {id} not found");
                }

                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting group course enrollment {Id}", id);
                return StatusCode(500, "Internal server error");
            }
        }
    }
}
