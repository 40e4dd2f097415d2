/*
 * Exposes HTTP endpoints for student groups. It lists groups, filters them by course, module,
 * instructor or creator, returns the public or active subsets, and handles create, update and
 * delete. Group records go through the group repository, and only the member-count endpoint uses
 * the separate member repository. Every action catches exceptions, logs them with the relevant id,
 * and returns a plain-text 500. Create and Update fill in server-side fields such as the Id, the
 * timestamps and the initial member count before saving. Reads need authentication, except public
 * groups, which are anonymous. Writes need the Admin or Instructor role.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DataLayer.Interfaces;
using Models;

namespace API.Controllers
{
    /// <summary>
    /// Authentication is required by default for every action here. Individual actions narrow this
    /// with roles or lift it with AllowAnonymous.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class StudentGroupController : ControllerBase
    {
        private readonly IStudentGroupRepository _repository;
        /// <summary>
        /// This repository is used only by GetMemberCount. No other action reads or changes group
        /// membership.
        /// </summary>
        private readonly IStudentGroupMemberRepository _memberRepository;
        private readonly ILogger<StudentGroupController> _logger;

        public StudentGroupController(
            IStudentGroupRepository repository,
            IStudentGroupMemberRepository memberRepository,
            ILogger<StudentGroupController> logger)
        {
            _repository = repository;
            _memberRepository = memberRepository;
            _logger = logger;
        }

        /// <summary>
        /// The repository's collection is returned as is. Nothing here filters it by the caller's
        /// role or identity.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<IEnumerable<StudentGroup>>> GetAll()
        {
            try
            {
                var groups = await _repository.GetAllAsync();
                return Ok(groups);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving all student groups");
                // Error bodies in this controller are plain strings. The exception itself is kept
                // in the log only.
                return StatusCode(StatusCodes.Status500InternalServerError, "Internal server error");
            }
        }

        /// <summary>
        /// This action is the CreatedAtAction target for Create. Literal routes such as "public"
        /// and "active" take precedence over this "{id}" template.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<ActionResult<StudentGroup>> GetById(Guid id)
        {
            try
            {
                var group = await _repository.GetByIdAsync(id);
                if (group == null)
                {
                    return NotFound($"Student group with ID {id} not found");
                }
                return Ok(group);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving student group {GroupId}", id);
                return StatusCode(StatusCodes.Status500InternalServerError, "Internal server error");
            }
        }

        /// <summary>
        /// The filter endpoints do not check whether the course exists and do not return 404 for no
        /// matches. An unknown id gives 200 with whatever collection the repository returns.
        /// </summary>
        [HttpGet("course/{courseId}")]
        public async Task<ActionResult<IEnumerable<StudentGroup>>> GetByCourse(Guid courseId)
        {
            try
            {
                var groups = await _repository.GetByCourseIdAsync(courseId);
                return Ok(groups);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving student groups for course {CourseId}", courseId);
                return StatusCode(StatusCodes.Status500InternalServerError, "Internal server error");
            }
        }

        [HttpGet("module/{moduleId}")]
        public async Task<ActionResult<IEnumerable<StudentGroup>>> GetByModule(Guid moduleId)
        {
            try
            {
                var groups = await _repository.GetByModuleIdAsync(moduleId);
                return Ok(groups);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving student groups for module {ModuleId}", moduleId);
                return StatusCode(StatusCodes.Status500InternalServerError, "Internal server error");
            }
        }

        [HttpGet("instructor/{instructorId}")]
        public async Task<ActionResult<IEnumerable<StudentGroup>>> GetByInstructor(Guid instructorId)
        {
            try
            {
                var groups = await _repository.GetByInstructorIdAsync(instructorId);
                return Ok(groups);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving student groups for instructor {InstructorId}", instructorId);
                return StatusCode(StatusCodes.Status500InternalServerError, "Internal server error");
            }
        }

        [HttpGet("creator/{creatorId}")]
        public async Task<ActionResult<IEnumerable<StudentGroup>>> GetByCreator(Guid creatorId)
        {
            try
            {
                var groups = await _repository.GetByCreatedByAsync(creatorId);
                return Ok(groups);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving student groups for creator {CreatorId}", creatorId);
                return StatusCode(StatusCodes.Status500InternalServerError, "Internal server error");
            }
        }

        /// <summary>
        /// AllowAnonymous overrides the class-level Authorize, so this is the only action reachable
        /// without signing in.
        /// </summary>
        [HttpGet("public")]
        [AllowAnonymous]
        public async Task<ActionResult<IEnumerable<StudentGroup>>> GetPublicGroups()
        {
            try
            {
                var groups = await _repository.GetPublicGroupsAsync();
                return Ok(groups);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving public student groups");
                return StatusCode(StatusCodes.Status500InternalServerError, "Internal server error");
            }
        }

        /// <summary>
        /// Unlike the public list, this endpoint still requires an authenticated caller.
        /// </summary>
        [HttpGet("active")]
        public async Task<ActionResult<IEnumerable<StudentGroup>>> GetActiveGroups()
        {
            try
            {
                var groups = await _repository.GetActiveGroupsAsync();
                return Ok(groups);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving active student groups");
                return StatusCode(StatusCodes.Status500InternalServerError, "Internal server error");
            }
        }

        /// <summary>
        /// A comma-separated Roles value admits a caller in either role, Admin or Instructor.
        /// </summary>
        [HttpPost]
        [Authorize(Roles = "Admin,Instructor")]
        public async Task<ActionResult<StudentGroup>> Create([FromBody] StudentGroup group)
        {
            try
            {
                // Validation failures are returned as a 400 whose body is the ModelState error
                // dictionary.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // The client's values for these fields are discarded. A body with
                // CurrentMemberCount 5 is still stored with 0, and a new Guid replaces any
                // supplied Id.
                group.Id = Guid.NewGuid();
                group.CreatedAt = DateTime.UtcNow;
                group.UpdatedAt = DateTime.UtcNow;
                group.CurrentMemberCount = 0;

                var created = await _repository.AddAsync(group);
                // A null from AddAsync is treated as a failed insert and reported as 500 without
                // an exception being thrown.
                if (created == null)
                {
                    return StatusCode(StatusCodes.Status500InternalServerError, "Failed to create student group");
                }

                // The response is 201 with a Location built from GetById and the new Id, and the
                // stored group as its body.
                return CreatedAtAction(nameof(GetById), new { id = created.Id }, created);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating student group");
                return StatusCode(StatusCodes.Status500InternalServerError, "Internal server error");
            }
        }

        [HttpPut("{id}")]
        [Authorize(Roles = "Admin,Instructor")]
        public async Task<ActionResult<StudentGroup>> Update(Guid id, [FromBody] StudentGroup group)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // The route id must equal the body Id. Otherwise the request is rejected before
                // any repository call.
                if (id != group.Id)
                {
                    return BadRequest("ID mismatch");
                }

                // The existing record is loaded only to return 404 for unknown ids and to recover
                // its original CreatedAt.
                var existing = await _repository.GetByIdAsync(id);
                if (existing == null)
                {
                    return NotFound($"Student group with ID {id} not found");
                }

                // CreatedAt is restored from the stored record and UpdatedAt is refreshed. All
                // other fields, CurrentMemberCount included, are passed to UpdateAsync exactly as
                // the client sent them.
                group.CreatedAt = existing.CreatedAt;
                group.UpdatedAt = DateTime.UtcNow;

                var updated = await _repository.UpdateAsync(group);
                // A null result from UpdateAsync is reported as a 500 failure rather than as not
                // found.
                if (updated == null)
                {
                    return StatusCode(StatusCodes.Status500InternalServerError, "Failed to update student group");
                }

                return Ok(updated);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating student group {GroupId}", id);
                return StatusCode(StatusCodes.Status500InternalServerError, "Internal server error");
            }
        }

        [HttpDelete("{id}")]
        [Authorize(Roles = "Admin,Instructor")]
        public async Task<ActionResult> Delete(Guid id)
        {
            try
            {
                // False from DeleteAsync is read as no such group and answered with 404. True
                // gives 204 with no body.
                var result = await _repository.DeleteAsync(id);
                if (!result)
                {
                    return NotFound($"Student group with ID {id} not found");
                }

                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting student group {GroupId}", id);
                return StatusCode(StatusCodes.Status500InternalServerError, "Internal server error");
            }
        }

        /// <summary>
        /// The count comes straight from the member repository without checking that the group
        /// exists. An unknown id returns 200 with whatever count the repository gives.
        /// </summary>
        [HttpGet("{id}/members/count")]
        public async Task<ActionResult<int>> GetMemberCount(Guid id)
        {
            try
            {
                var count = await _memberRepository.GetMemberCountAsync(id);
                return Ok(count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting member count for group {GroupId}", id);
                return StatusCode(StatusCodes.Status500InternalServerError, "Internal server error");
            }
        }
    }
}
