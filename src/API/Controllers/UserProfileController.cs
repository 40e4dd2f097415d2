/*
 * Exposes create, read, update and delete endpoints for user profiles, with the injected
 * repository doing all storage work. Each action logs the request and maps the repository's answer
 * onto an HTTP status: a null or false result becomes 404, or 500 when a create fails. Any
 * exception is caught inside the action and returned as a 500 with a generic error body, so none
 * escapes to the pipeline. Create sets both timestamps and Update sets UpdatedAt before saving,
 * replacing whatever values the client sent for them. Profiles are addressed by their UserId Guid.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DataLayer.Interfaces;
using Models;
using API.Utilities;

namespace API.Controllers;

/// <summary>
/// The route resolves to api/UserProfile from the class name without its Controller suffix, and the
/// class-level Authorize attribute applies to every action below.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class UserProfileController : ControllerBase
{
    private readonly IUserProfileRepository _repository;
    private readonly ILogger<UserProfileController> _logger;

    public UserProfileController(IUserProfileRepository repository, ILogger<UserProfileController> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        try
        {
            _logger.LogInformation("Retrieving all user profiles");
            // An empty store still answers 200 with the empty result; only an exception reaches
            // the 500 branch.
            var profiles = await _repository.GetAllAsync();
            _logger.LogInformation("Successfully retrieved {Count} user profiles", profiles.Count());
            return Ok(profiles);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving all user profiles");
            return StatusCode(500, new { error = "An error occurred while retrieving user profiles" });
        }
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(Guid id)
    {
        try
        {
            _logger.LogInformation("Retrieving user profile by ID: {UserProfileId}", id);
            // A null result is the only not-found signal, and the 404 body echoes the requested id
            // back to the caller.
            var profile = await _repository.GetByIdAsync(id);
            if (profile == null)
            {
                _logger.LogWarning("User profile not found with ID: {UserProfileId}", id);
                return NotFound(new { error = $"User profile with ID {id} not found" });
            }
            _logger.LogInformationWithObject("User profile retrieved successfully", "UserProfile", profile);
            return Ok(profile);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving user profile {UserProfileId}", id);
            return StatusCode(500, new { error = "An error occurred while retrieving the user profile" });
        }
    }

    [HttpPost]
    public async Task<IActionResult> Create(UserProfile profile)
    {
        try
        {
            _logger.LogInformationWithObject("Creating new user profile", "UserProfile", profile);
            
            // Both timestamps are set on the server, overwriting client input; they come from two
            // separate UtcNow reads, so they can differ by a tick.
            profile.CreatedAt = DateTime.UtcNow;
            profile.UpdatedAt = DateTime.UtcNow;
            
            // A null from AddAsync is treated as a failed insert and reported as 500, not as a
            // client error.
            var result = await _repository.AddAsync(profile);
            if (result == null)
            {
                _logger.LogError("Failed to create user profile");
                return StatusCode(500, new { error = "Failed to create user profile" });
            }

            _logger.LogInformation("User profile created successfully for UserId: {UserId}", result.UserId);
            // CreatedAtAction builds the Location header from GetById and the stored UserId, so a
            // client can fetch the new profile at api/UserProfile/{id}.
            return CreatedAtAction(nameof(GetById), new { id = result.UserId }, result);
        }
        catch (Exception ex)
        {
            _logger.LogErrorWithObject(ex, "Error creating user profile", "UserProfile", profile);
            return StatusCode(500, new { error = "An error occurred while creating the user profile" });
        }
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> Update(Guid id, UserProfile profile)
    {
        // This check runs before the try block, so a mismatch returns 400 without logging the body
        // or touching the repository; for example, a PUT to .../A whose body carries UserId B is
        // rejected.
        if (id != profile.UserId)
        {
            _logger.LogWarning("ID mismatch in update request. URL ID: {UrlId}, Body ID: {BodyId}", id, profile.UserId);
            return BadRequest(new { error = "ID mismatch" });
        }

        try
        {
            _logger.LogInformationWithObject("Updating user profile", "UserProfile", profile);
            
            // Only UpdatedAt is refreshed here; the controller passes CreatedAt through exactly as
            // it arrived in the body.
            profile.UpdatedAt = DateTime.UtcNow;
            // A null from UpdateAsync means no profile has that id, which maps to 404.
            var result = await _repository.UpdateAsync(profile);
            if (result == null)
            {
                _logger.LogWarning("User profile not found for update with ID: {UserProfileId}", id);
                return NotFound(new { error = $"User profile with ID {id} not found" });
            }

            _logger.LogInformation("User profile updated successfully with ID: {UserProfileId}", id);
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogErrorWithObject(ex, "Error updating user profile", "UserProfile", profile);
            return StatusCode(500, new { error = "An error occurred while updating the user profile" });
        }
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        try
        {
            _logger.LogInformation("Attempting to delete user profile with ID: {UserProfileId}", id);
            
            // DeleteAsync reports whether a row existed: false maps to 404, and true maps to 204
            // with no body.
            var result = await _repository.DeleteAsync(id);
            if (!result)
            {
                _logger.LogWarning("User profile not found for deletion with ID: {UserProfileId}", id);
                return NotFound(new { error = $"User profile with ID {id} not found" });
            }

            _logger.LogInformation("User profile deleted successfully with ID: {UserProfileId}", id);
            return NoContent();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting user profile {UserProfileId}", id);
            return StatusCode(500, new { error = "An error occurred while deleting the user profile" });
        }
    }

    /// <summary>
    /// The fixed ByFirstName prefix gives this a two-segment path, so it cannot be confused with
    /// GetById's single {id} segment; no matches still returns 200.
    /// </summary>
    [HttpGet("ByFirstName/{firstName}")]
    public async Task<IActionResult> GetByFirstName(string firstName)
    {
        try
        {
            _logger.LogInformation("Retrieving user profiles by first name: {FirstName}", firstName);
            var profiles = await _repository.GetByFirstNameAsync(firstName);
            _logger.LogInformation("Found {Count} user profiles with first name: {FirstName}", profiles.Count(), firstName);
            return Ok(profiles);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving user profiles by first name: {FirstName}", firstName);
            return StatusCode(500, new { error = "An error occurred while retrieving user profiles" });
        }
    }
}
