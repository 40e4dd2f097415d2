/*
 * Exposes REST endpoints for group memberships. Reads pass straight to the membership repository,
 * while writes also use the group repository. Create, Update, ApproveMember and Delete first
 * change a membership. Create, ApproveMember and Delete then always recount the group through
 * GetMemberCountAsync and store that count with a fresh UpdatedAt on the group; Update does so
 * only when the status changed. Every action wraps its work in a try/catch that logs the exception
 * and answers 500 with a fixed text.
 */
using DataLayer;
using DataLayer.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models;

namespace API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class StudentGroupMemberController : ControllerBase
{
    private readonly IStudentGroupMemberRepository _repository;
    /// <summary>
    /// Used for the group side: the existence and capacity checks in Create, and storing the
    /// recounted CurrentMemberCount after each membership change.
    /// </summary>
    private readonly IStudentGroupRepository _groupRepository;
    private readonly ILogger<StudentGroupMemberController> _logger;

    public StudentGroupMemberController(
        IStudentGroupMemberRepository repository,
        IStudentGroupRepository groupRepository,
        ILogger<StudentGroupMemberController> logger)
    {
        _repository = repository;
        _groupRepository = groupRepository;
        _logger = logger;
    }

    [HttpGet]
    public async Task<ActionResult<IEnumerable<StudentGroupMember>>> GetAll()
    {
        try
        {
            var members = await _repository.GetAllAsync();
            return Ok(members);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving all student group members");
            return StatusCode(500, "Internal server error");
        }
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<StudentGroupMember>> GetById(Guid id)
    {
        try
        {
            var member = await _repository.GetByIdAsync(id);
            // A missing member is a 404 with the ID in the text, kept apart from the 500 raised
            // when the repository throws.
            if (member is null)
                return NotFound($"Student group member with ID {id} not found");

            return Ok(member);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving student group member {MemberId}", id);
            return StatusCode(500, "Internal server error");
        }
    }

    [HttpGet("group/{groupId}")]
    public async Task<ActionResult<IEnumerable<StudentGroupMember>>> GetByGroup(Guid groupId)
    {
        try
        {
            var members = await _repository.GetByStudentGroupIdAsync(groupId);
            return Ok(members);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving members for group {GroupId}", groupId);
            return StatusCode(500, "Internal server error");
        }
    }

    [HttpGet("group/{groupId}/active")]
    public async Task<ActionResult<IEnumerable<StudentGroupMember>>> GetActiveMembers(Guid groupId)
    {
        try
        {
            var members = await _repository.GetActiveMembersAsync(groupId);
            return Ok(members);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving active members for group {GroupId}", groupId);
            return StatusCode(500, "Internal server error");
        }
    }

    [HttpGet("group/{groupId}/pending")]
    [Authorize(Roles = "Admin,Instructor")]
    public async Task<ActionResult<IEnumerable<StudentGroupMember>>> GetPendingMembers(Guid groupId)
    {
        try
        {
            var members = await _repository.GetPendingMembersAsync(groupId);
            return Ok(members);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving pending members for group {GroupId}", groupId);
            return StatusCode(500, "Internal server error");
        }
    }
    [HttpGet("student/{studentId}")]
    public async Task<ActionResult<IEnumerable<StudentGroupMember>>> GetByStudent(Guid studentId)
    {
        try
        {
            var members = await _repository.GetByStudentIdAsync(studentId);
            return Ok(members);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving group memberships for student {StudentId}", studentId);
            return StatusCode(500, "Internal server error");
        }
    }

    [HttpGet("group/{groupId}/student/{studentId}")]
    public async Task<ActionResult<StudentGroupMember>> GetByGroupAndStudent(Guid groupId, Guid studentId)
    {
        try
        {
            var member = await _repository.GetByGroupAndStudentAsync(groupId, studentId);
            if (member is null)
                return NotFound($"Member not found for group {groupId} and student {studentId}");

            return Ok(member);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving member for group {GroupId} and student {StudentId}", groupId, studentId);
            return StatusCode(500, "Internal server error");
        }
    }

    [HttpPost]
    [Authorize(Roles = "Admin,Instructor")]
    public async Task<ActionResult<StudentGroupMember>> Create([FromBody] StudentGroupMember member)
    {
        try
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // Verify group exists
            var group = await _groupRepository.GetByIdAsync(member.StudentGroupId);
            if (group is null)
                return NotFound($"Student group with ID {member.StudentGroupId} not found");

            // Check if student is already a member
            var existingMember = await _repository.GetByGroupAndStudentAsync(member.StudentGroupId, member.StudentId);
            // Only an existing membership whose IsActive is true blocks the request. When a record
            // exists but IsActive is false, a new record is still added for the same student and
            // group.
            if (existingMember is not null && existingMember.IsActive)
                return BadRequest("Student is already a member of this group");

            // Check group capacity
            if (group.MaxMembers.HasValue)
            {
                var currentCount = await _repository.GetMemberCountAsync(member.StudentGroupId);
                if (currentCount >= group.MaxMembers.Value)
                    return BadRequest("Group has reached maximum member capacity");
            }

            // The server assigns the ID and all three timestamps, overwriting whatever the request
            // body carried.
            member.Id = Guid.NewGuid();
            member.JoinedAt = DateTime.UtcNow;
            member.CreatedAt = DateTime.UtcNow;
            member.UpdatedAt = DateTime.UtcNow;
            
            // Set status based on group approval requirement
            if (!group.RequireApproval)
            {
                member.Status = "Active";
                member.ApprovedAt = DateTime.UtcNow;
            }

            var createdMember = await _repository.AddAsync(member);

            if (createdMember is null)
                return StatusCode(500, "Failed to create student group member");

            // Update group member count
            group.CurrentMemberCount = await _repository.GetMemberCountAsync(member.StudentGroupId);
            group.UpdatedAt = DateTime.UtcNow;
            await _groupRepository.UpdateAsync(group);

            // Answers 201 with the created member as the body and a Location header that points at
            // GetById for the new ID.
            return CreatedAtAction(nameof(GetById), new { id = createdMember.Id }, createdMember);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating student group member");
            return StatusCode(500, "Internal server error");
        }
    }

    [HttpPut("{id}")]
    [Authorize(Roles = "Admin,Instructor")]
    public async Task<ActionResult<StudentGroupMember>> Update(Guid id, [FromBody] StudentGroupMember member)
    {
        try
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // The route ID and the body ID must agree, so a request cannot change one record
            // through another record's URL.
            if (id != member.Id)
                return BadRequest("ID mismatch");

            // The stored copy is loaded before the update so its old Status can be compared
            // afterwards; a lookup after UpdateAsync would no longer hold the old value.
            var existingMember = await _repository.GetByIdAsync(id);
            if (existingMember is null)
                return NotFound($"Student group member with ID {id} not found");

            // Only UpdatedAt is stamped here. Every other field, including CreatedAt and JoinedAt,
            // goes to the repository exactly as given in the body.
            member.UpdatedAt = DateTime.UtcNow;
            var updatedMember = await _repository.UpdateAsync(member);

            if (updatedMember is null)
                return StatusCode(500, "Failed to update student group member");

            // Update group member count if status changed
            if (existingMember.Status != member.Status)
            {
                var group = await _groupRepository.GetByIdAsync(member.StudentGroupId);
                if (group is not null)
                {
                    group.CurrentMemberCount = await _repository.GetMemberCountAsync(member.StudentGroupId);
                    group.UpdatedAt = DateTime.UtcNow;
                    await _groupRepository.UpdateAsync(group);
                }
            }

            return Ok(updatedMember);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating student group member {MemberId}", id);
            return StatusCode(500, "Internal server error");
        }
    }

    [HttpPut("{id}/approve")]
    [Authorize(Roles = "Admin,Instructor")]
    public async Task<ActionResult<StudentGroupMember>> ApproveMember(Guid id, [FromBody] Guid approvedBy)
    {
        try
        {
            var member = await _repository.GetByIdAsync(id);
            if (member is null)
                return NotFound($"Student group member with ID {id} not found");

            // Approval sets Active whatever the current status is and records who approved and
            // when. The group is then recounted every time, not only when the status changed.
            member.Status = "Active";
            member.ApprovedBy = approvedBy;
            member.ApprovedAt = DateTime.UtcNow;
            member.UpdatedAt = DateTime.UtcNow;

            var updatedMember = await _repository.UpdateAsync(member);

            // Update group member count
            var group = await _groupRepository.GetByIdAsync(member.StudentGroupId);
            if (group is not null)
            {
                group.CurrentMemberCount = await _repository.GetMemberCountAsync(member.StudentGroupId);
                group.UpdatedAt = DateTime.UtcNow;
                await _groupRepository.UpdateAsync(group);
            }

            return Ok(updatedMember);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error approving student group member {MemberId}", id);
            return StatusCode(500, "Internal server error");
        }
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "Admin,Instructor")]
    public async Task<ActionResult> Delete(Guid id)
    {
        try
        {
            // The member is loaded before deletion for two reasons: to answer 404 for unknown IDs,
            // and to keep its StudentGroupId for the recount after the record is gone.
            var member = await _repository.GetByIdAsync(id);
            if (member is null)
                return NotFound($"Student group member with ID {id} not found");

            var success = await _repository.DeleteAsync(id);

            // Because the member was found just above, a false result here is treated as a server
            // failure rather than as a 404.
            if (!success)
                return StatusCode(500, "Failed to delete student group member");

            // Update group member count
            var group = await _groupRepository.GetByIdAsync(member.StudentGroupId);
            if (group is not null)
            {
                group.CurrentMemberCount = await _repository.GetMemberCountAsync(member.StudentGroupId);
                group.UpdatedAt = DateTime.UtcNow;
                await _groupRepository.UpdateAsync(group);
            }

            return NoContent();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting student group member {MemberId}", id);
            return StatusCode(500, "Internal server error");
        }
    }
}
