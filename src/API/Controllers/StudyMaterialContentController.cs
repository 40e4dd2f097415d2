/*
 * Serves REST endpoints over study material content, handing each request to the content
 * repository with little logic of its own. Reads are open to any authenticated caller, and writes
 * need the Admin or Instructor role. Both errors and not-found cases answer with a JSON object
 * that holds a message field. Errors are logged and returned as 500.
 */
using DataLayer.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Models;

namespace API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class StudyMaterialContentController : ControllerBase
{
    private readonly IStudyMaterialContentRepository _repository;
    private readonly ILogger<StudyMaterialContentController> _logger;

    public StudyMaterialContentController(
        IStudyMaterialContentRepository repository,
        ILogger<StudyMaterialContentController> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        try
        {
            var contents = await _repository.GetAllAsync();
            return Ok(contents);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving all study material contents");
            return StatusCode(500, new { message = "An error occurred while retrieving study material contents" });
        }
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(Guid id)
    {
        try
        {
            var content = await _repository.GetByIdAsync(id);
            if (content == null)
            {
                return NotFound(new { message = $"Study material content with ID {id} not found" });
            }
            return Ok(content);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving study material content {Id}", id);
            return StatusCode(500, new { message = "An error occurred while retrieving the study material content" });
        }
    }

    /// <summary>
    /// The lookup by study material returns a single content record rather than a list, and a null
    /// result becomes a 404.
    /// </summary>
    [HttpGet("bymaterial/{studyMaterialId}")]
    public async Task<IActionResult> GetByStudyMaterialId(Guid studyMaterialId)
    {
        try
        {
            var content = await _repository.GetByStudyMaterialIdAsync(studyMaterialId);
            if (content == null)
            {
                return NotFound(new { message = $"No content found for study material {studyMaterialId}" });
            }
            return Ok(content);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving content for study material {StudyMaterialId}", studyMaterialId);
            return StatusCode(500, new { message = "An error occurred while retrieving the study material content" });
        }
    }

    [HttpPost]
    [Authorize(Roles = "Admin,Instructor")]
    public async Task<IActionResult> Create([FromBody] StudyMaterialContent content)
    {
        try
        {
            // The body is stored as received, with no server-assigned ID or timestamps. The
            // response location uses whatever Id the repository returns on the created record.
            var created = await _repository.AddAsync(content);
            if (created == null)
            {
                return StatusCode(500, new { message = "Failed to create study material content" });
            }
            // Answers 201 with the created record and a Location header built from GetById and
            // that record's Id.
            return CreatedAtAction(nameof(GetById), new { id = created.Id }, created);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating study material content");
            return StatusCode(500, new { message = "An error occurred while creating the study material content" });
        }
    }

    [HttpPut("{id}")]
    [Authorize(Roles = "Admin,Instructor")]
    public async Task<IActionResult> Update(Guid id, [FromBody] StudyMaterialContent content)
    {
        try
        {
            // The route ID must match the body's Id before anything is written.
            if (id != content.Id)
            {
                return BadRequest(new { message = "ID mismatch" });
            }

            // There is no separate lookup first, so the repository alone decides whether the ID
            // exists. A null result is answered as a 500, not a 404.
            var updated = await _repository.UpdateAsync(content);
            if (updated == null)
            {
                return StatusCode(500, new { message = "Failed to update study material content" });
            }
            return Ok(updated);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating study material content {Id}", id);
            return StatusCode(500, new { message = "An error occurred while updating the study material content" });
        }
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "Admin,Instructor")]
    public async Task<IActionResult> Delete(Guid id)
    {
        try
        {
            // Here a false from DeleteAsync is read as not found and answered with 404, because no
            // lookup is made beforehand.
            var result = await _repository.DeleteAsync(id);
            if (!result)
            {
                return NotFound(new { message = $"Study material content with ID {id} not found" });
            }
            return NoContent();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting study material content {Id}", id);
            return StatusCode(500, new { message = "An error occurred while deleting the study material content" });
        }
    }
}
