/*
 * Serves test attempts under api/TestAttempt: CRUD, lookups by student, by completion flag and for
 * a student's in-progress attempt on a test, plus role checks on writes and activity-log entries
 * for lifecycle changes. Create and Update both pass through MayWrite, which lets the Admin and
 * Instructor roles write anything and lets a student write only their own attempt without setting
 * grading fields. After a stored create, a TestStarted event goes to the activity log service.
 * After an update whose resulting status is PendingMarking, Completed or Abandoned, a matching
 * event is sent. On create, the Id and both timestamps are overwritten here whatever the body
 * carried.
 */
using API.Extensions;
using API.Services;
using API.Utilities;
using DataLayer.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models;

namespace API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class TestAttemptController : ControllerBase
{
    private readonly ITestAttemptRepository _repository;
    /// <summary>
    /// Receives lifecycle events such as TestStarted or TestGraded, separately from the diagnostic
    /// entries written through _logger.
    /// </summary>
    private readonly IActivityLogService _activityLogService;
    private readonly ILogger<TestAttemptController> _logger;

    public TestAttemptController(ITestAttemptRepository repository, IActivityLogService activityLogService, ILogger<TestAttemptController> logger)
    {
        _repository = repository;
        _activityLogService = activityLogService;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        try
        {
            _logger.LogInformation("Retrieving all test attempts");
            var attempts = await _repository.GetAllAsync();
            _logger.LogInformation("Successfully retrieved {Count} test attempts", attempts.Count());
            return Ok(attempts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving all test attempts");
            return StatusCode(500, new { message = "An error occurred while retrieving test attempts" });
        }
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(Guid id)
    {
        try
        {
            _logger.LogInformation("Retrieving test attempt by ID: {TestAttemptId}", id);
            var attempt = await _repository.GetByIdAsync(id);
            if (attempt == null)
            {
                _logger.LogWarning("Test attempt not found with ID: {TestAttemptId}", id);
                return NotFound(new { message = $"Test attempt with ID {id} not found" });
            }
            _logger.LogInformationWithObject("Test attempt retrieved successfully", "TestAttempt", attempt);
            return Ok(attempt);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving test attempt {TestAttemptId}", id);
            return StatusCode(500, new { message = "An error occurred while retrieving the test attempt" });
        }
    }

    [HttpGet("GetByStudentId/{studentid}")]
    public async Task<IActionResult> GetByStudentId(Guid studentid)
    {
        try
        {
            _logger.LogInformation("Retrieving test attempts by student ID: {StudentId}", studentid);
            var studentAttempts = await _repository.GetByStudentIdAsync(studentid);
            // Only a null result becomes 404; an empty collection passes this check and is
            // returned as 200 with a logged count of zero.
            if (studentAttempts == null)
            {
                _logger.LogWarning("Test attempts not found for student ID: {StudentId}", studentid);
                return NotFound(new { message = $"Test attempts for student ID {studentid} not found" });
            }
            _logger.LogInformation("Found {Count} test attempts for student ID: {StudentId}", studentAttempts.Count(), studentid);
            return Ok(studentAttempts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving test attempts for student ID: {StudentId}", studentid);
            return StatusCode(500, new { message = "An error occurred while retrieving test attempts" });
        }
    }

    [HttpPost]
    public async Task<IActionResult> Create(TestAttempt attempt)
    {
        try
        {
            // The payload is logged before the permission check, so requests that end in Forbid
            // are still recorded.
            _logger.LogInformationWithObject("Creating new test attempt", "TestAttempt", attempt);
            // With stored passed as null, a student passes only if Score and ScorePercent are
            // null, IsPassed is false and Status is not Completed; a student body carrying a Score
            // of 80 therefore gets Forbid.
            if (!MayWrite(attempt, null))
            {
                return Forbid();
            }
            // These values are assigned after the permission check and replace any client-supplied
            // Id or timestamps; the two DateTime.UtcNow calls are separate and can differ by a few
            // ticks.
            attempt.Id = Guid.NewGuid();
            attempt.CreatedAt = DateTime.UtcNow;
            attempt.UpdatedAt = DateTime.UtcNow;
            
            var created = await _repository.AddAsync(attempt);
            if (created == null)
            {
                _logger.LogError("Failed to create test attempt");
                return StatusCode(500, new { message = "Failed to create test attempt" });
            }
            
            // The activity entry's additionalData is built as a JSON string by hand: for TestId X
            // and AttemptNumber 2 it reads {"testId":"X","attemptNumber":2}, with the attempt
            // number unquoted.
            _logger.LogInformation("Test attempt created successfully with ID: {TestAttemptId}, StudentId: {StudentId}, TestId: {TestId}", 
                created.Id, created.StudentId, created.TestId);
            
            // Log test start
            await _activityLogService.LogAsync(
                eventType: "TestStarted",
                entityType: "TestAttempt",
                entityId: created.Id,
                description: $"Student {created.StudentId} started test {created.TestId} (attempt #{created.AttemptNumber})",
                userId: created.StudentId,
                additionalData: $"{{\"testId\":\"{created.TestId}\",\"attemptNumber\":{created.AttemptNumber}}}"
            );
            
            // The 201 is returned only after LogAsync completes; if that call throws, the catch
            // answers 500 even though AddAsync has already stored the attempt.
            return CreatedAtAction(nameof(GetById), new { id = created.Id }, created);
        }
        catch (Exception ex)
        {
            _logger.LogErrorWithObject(ex, "Error creating test attempt", "TestAttempt", attempt);
            return StatusCode(500, new { message = "An error occurred while creating the test attempt" });
        }
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> Update(Guid id, TestAttempt attempt)
    {
        // The mismatch check runs outside the try, so a differing route and body ID returns 400
        // before any lookup.
        if (id != attempt.Id)
        {
            _logger.LogWarning("ID mismatch in update request. URL ID: {UrlId}, Body ID: {BodyId}", id, attempt.Id);
            return BadRequest(new { message = "ID mismatch" });
        }
        
        try
        {
            _logger.LogInformationWithObject("Updating test attempt", "TestAttempt", attempt);
            // The stored copy lets MayWrite compare the student and grading fields against the
            // persisted values; when it is null the permission check is skipped, and UpdateAsync's
            // result decides the answer.
            var stored = await _repository.GetByIdAsync(id);
            if (stored != null && !MayWrite(attempt, stored))
            {
                return Forbid();
            }
            // Only UpdatedAt is set here; CreatedAt is passed to the repository exactly as the
            // body sent it.
            attempt.UpdatedAt = DateTime.UtcNow;
            
            var updated = await _repository.UpdateAsync(attempt);
            if (updated == null)
            {
                _logger.LogWarning("Test attempt not found for update with ID: {TestAttemptId}", id);
                return NotFound(new { message = $"Test attempt with ID {id} not found" });
            }
            
            _logger.LogInformation("Test attempt updated successfully with ID: {TestAttemptId}", id);
            
            // Log submitted, graded or abandoned attempts
            var action = updated.Status switch
            {
                "PendingMarking" => "TestSubmitted",
                "Completed" => "TestGraded",
                "Abandoned" => "TestAbandoned",
                _ => null
            };
            
            // A status outside the three mapped values gives a null action and no activity entry.
            // The event depends on the resulting status and not on a change, so a second update
            // that leaves an attempt Completed logs TestGraded again.
            if (action != null)
            {
                // In additionalData a null Score is written as the bare token null and a Score of
                // 85 as 85, for example {"testId":"X","status":"Completed","score":85}.
                await _activityLogService.LogAsync(
                    eventType: action,
                    entityType: "TestAttempt",
                    entityId: updated.Id,
                    description: $"Test attempt {updated.Id} status changed to {updated.Status}",
                    userId: updated.StudentId,
                    additionalData: $"{{\"testId\":\"{updated.TestId}\",\"status\":\"{updated.Status}\",\"score\":{updated.Score?.ToString() ?? "null"}}}"
                );
            }
            
            return Ok(updated);
        }
        catch (Exception ex)
        {
            _logger.LogErrorWithObject(ex, "Error updating test attempt", "TestAttempt", attempt);
            return StatusCode(500, new { message = "An error occurred while updating the test attempt" });
        }
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        try
        {
            _logger.LogInformation("Attempting to delete test attempt with ID: {TestAttemptId}", id);
            // Only [Authorize] guards this action; MayWrite is not consulted, so any authenticated
            // caller reaches DeleteAsync.
            var success = await _repository.DeleteAsync(id);
            if (!success)
            {
                _logger.LogWarning("Test attempt not found for deletion with ID: {TestAttemptId}", id);
                return NotFound(new { message = $"Test attempt with ID {id} not found" });
            }
            _logger.LogInformation("Test attempt deleted successfully with ID: {TestAttemptId}", id);
            return NoContent();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting test attempt {TestAttemptId}", id);
            return StatusCode(500, new { message = "An error occurred while deleting the test attempt" });
        }
    }

    // Admins and instructors grade; a student writes only their own attempt, and not its grade.
    private bool MayWrite(TestAttempt attempt, TestAttempt? stored) =>
        User.IsInRole("Admin") || User.IsInRole("Instructor") ||
        (User.IsUser(attempt.StudentId) && attempt.StudentId == (stored?.StudentId ?? attempt.StudentId) && attempt.Status != "Completed"
         && attempt.Score == stored?.Score && attempt.ScorePercent == stored?.ScorePercent && attempt.IsPassed == (stored?.IsPassed ?? false));

    /// <summary>
    /// The segment must parse as a bool, as in ByIsCompleted/true. With no try/catch, repository
    /// exceptions leave the action and are not turned into this controller's 500 message body.
    /// </summary>
    [HttpGet("ByIsCompleted/{isCompleted}")]
    public async Task<IActionResult> GetByIsCompleted(bool isCompleted)
    {
        var attempts = await _repository.GetByIsCompletedAsync(isCompleted);
        return Ok(attempts);
    }

    [HttpGet("inprogress/{studentId}/{testId}")]
    public async Task<IActionResult> GetInProgressAttempt(Guid studentId, Guid testId)
    {
        try
        {
            _logger.LogInformation("Retrieving in-progress attempt for student {StudentId}, test {TestId}", studentId, testId);
            var attempt = await _repository.GetInProgressAttemptAsync(studentId, testId);
            // This 404 has no message body, unlike the other not-found answers in this controller.
            if (attempt == null)
            {
                return NotFound();
            }
            return Ok(attempt);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving in-progress attempt for student {StudentId} test {TestId}", studentId, testId);
            return StatusCode(500, new { message = "An error occurred while retrieving the attempt" });
        }
    }
}
