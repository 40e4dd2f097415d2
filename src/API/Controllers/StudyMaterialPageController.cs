/*
 * Serves study material pages under api/StudyMaterialPage with the same list, fetch, create,
 * update and delete shape as the study material endpoints, plus a lookup of the pages that belong
 * to one content ID. Logging happens only inside the catch blocks, so successful calls leave no
 * log entries here. A null from GetByIdAsync gives 404, a null from AddAsync or UpdateAsync gives
 * 500, and a false from DeleteAsync gives 404.
 */
using DataLayer.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models;

namespace API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class StudyMaterialPageController : ControllerBase
{
    /// <summary>
    /// Every action calls this repository and holds no state of its own between requests.
    /// </summary>
    private readonly IStudyMaterialPageRepository _repository;
    private readonly ILogger<StudyMaterialPageController> _logger;

    public StudyMaterialPageController(IStudyMaterialPageRepository repository, ILogger<StudyMaterialPageController> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        try
        {
            // The repository result is returned as it comes back, with no count or logging on
            // success.
            var pages = await _repository.GetAllAsync();
            return Ok(pages);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving all study material pages");
            return StatusCode(500, new { message = "An error occurred while retrieving study material pages" });
        }
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(Guid id)
    {
        try
        {
            var page = await _repository.GetByIdAsync(id);
            // A null lookup becomes 404 with a message naming the requested page ID.
            if (page == null)
            {
                return NotFound(new { message = $"Study material page with ID {id} not found" });
            }
            return Ok(page);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving study material page {Id}", id);
            return StatusCode(500, new { message = "An error occurred while retrieving the study material page" });
        }
    }

    /// <summary>
    /// The content ID comes from the route segment after bycontent/, and there is no null or empty
    /// check, so content with no pages still answers 200.
    /// </summary>
    [HttpGet("bycontent/{contentId}")]
    public async Task<IActionResult> GetByContentId(Guid contentId)
    {
        try
        {
            var pages = await _repository.GetByContentIdAsync(contentId);
            return Ok(pages);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving pages for content {ContentId}", contentId);
            return StatusCode(500, new { message = "An error occurred while retrieving study material pages" });
        }
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] StudyMaterialPage page)
    {
        try
        {
            var created = await _repository.AddAsync(page);
            if (created == null)
            {
                // A null from AddAsync is reported as 500 and, unlike the exception path, nothing
                // is logged.
                return StatusCode(500, new { message = "Failed to create study material page" });
            }
            // Answers 201 with a Location header pointing at GetById for the new page's Id.
            return CreatedAtAction(nameof(GetById), new { id = created.Id }, created);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating study material page");
            return StatusCode(500, new { message = "An error occurred while creating the study material page" });
        }
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] StudyMaterialPage page)
    {
        try
        {
            // Here the ID check sits inside the try, but it still returns 400 before the
            // repository is touched whenever the route ID and the body Id differ.
            if (id != page.Id)
            {
                return BadRequest(new { message = "ID mismatch" });
            }

            var updated = await _repository.UpdateAsync(page);
            // A null from UpdateAsync is answered with 500, not 404, so a client sees the same
            // status whether the page was missing or the update failed.
            if (updated == null)
            {
                return StatusCode(500, new { message = "Failed to update study material page" });
            }
            return Ok(updated);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating study material page {Id}", id);
            return StatusCode(500, new { message = "An error occurred while updating the study material page" });
        }
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        try
        {
            var success = await _repository.DeleteAsync(id);
            // False means no page was removed and gives 404; success gives 204 with no body.
            if (!success)
            {
                return NotFound(new { message = $"Study material page with ID {id} not found" });
            }
            return NoContent();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting study material page {Id}", id);
            return StatusCode(500, new { message = "An error occurred while deleting the study material page" });
        }
    }
}
