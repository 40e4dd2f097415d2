/*
 * Exposes study materials over HTTP under api/StudyMaterial: list, fetch by ID, create, update,
 * delete and search by title, each handing the work to the injected repository and turning its
 * result into a status code. Every repository call sits inside a try/catch that logs the exception
 * and answers 500 with a fixed message, so exception text never reaches the response body. A null
 * from GetByIdAsync or UpdateAsync and a false from DeleteAsync become 404, while a null from
 * AddAsync becomes 500.
 */
using DataLayer.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models;
using API.Utilities;

namespace API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class StudyMaterialController : ControllerBase
{
    /// <summary>
    /// All reads and writes go through this repository; the controller holds no state of its own
    /// between requests.
    /// </summary>
    private readonly IStudyMaterialRepository _repository;
    private readonly ILogger<StudyMaterialController> _logger;

    public StudyMaterialController(IStudyMaterialRepository repository, ILogger<StudyMaterialController> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        try
        {
            _logger.LogInformation("Retrieving all study materials");
            var materials = await _repository.GetAllAsync();
            // Count() walks the returned sequence only to put the number in the log entry.
            _logger.LogInformation("Successfully retrieved {Count} study materials", materials.Count());
            return Ok(materials);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving all study materials");
            return StatusCode(500, new { message = "An error occurred while retrieving study materials" });
        }
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(Guid id)
    {
        try
        {
            _logger.LogInformation("Retrieving study material by ID: {StudyMaterialId}", id);
            var material = await _repository.GetByIdAsync(id);
            // A null lookup is read as "no such record" and answered with 404 and a message naming
            // the requested ID.
            if (material == null)
            {
                _logger.LogWarning("Study material not found with ID: {StudyMaterialId}", id);
                return NotFound(new { message = $"Study material with ID {id} not found" });
            }
            // The found entity is handed whole to the LogInformationWithObject helper, together
            // with a label.
            _logger.LogInformationWithObject("Study material retrieved successfully", "StudyMaterial", material);
            return Ok(material);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving study material {StudyMaterialId}", id);
            return StatusCode(500, new { message = "An error occurred while retrieving the study material" });
        }
    }

    [HttpPost]
    public async Task<IActionResult> Create(StudyMaterial material)
    {
        try
        {
            // Logged before the repository call, so the incoming payload is recorded even when
            // AddAsync throws; the catch below logs it again alongside the exception.
            _logger.LogInformationWithObject("Creating new study material", "StudyMaterial", material);
            var created = await _repository.AddAsync(material);
            // A null from AddAsync is treated as a server failure and not as bad input, so the
            // client gets 500 here.
            if (created == null)
            {
                _logger.LogError("Failed to create study material");
                return StatusCode(500, new { message = "Failed to create study material" });
            }
            _logger.LogInformation("Study material created successfully with ID: {StudyMaterialId}", created.Id);
            // CreatedAtAction answers 201 with a Location header built from GetById's route and
            // the new Id, for example api/StudyMaterial/{created.Id}, and returns the created
            // entity as the body.
            return CreatedAtAction(nameof(GetById), new { id = created.Id }, created);
        }
        catch (Exception ex)
        {
            _logger.LogErrorWithObject(ex, "Error creating study material", "StudyMaterial", material);
            return StatusCode(500, new { message = "An error occurred while creating the study material" });
        }
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> Update(Guid id, StudyMaterial material)
    {
        // This check runs before the try: PUT api/StudyMaterial/A with a body whose Id is B
        // returns 400, and the repository is never called.
        if (id != material.Id)
        {
            _logger.LogWarning("ID mismatch in update request. URL ID: {UrlId}, Body ID: {BodyId}", id, material.Id);
            return BadRequest(new { message = "ID mismatch" });
        }
        try
        {
            _logger.LogInformationWithObject("Updating study material", "StudyMaterial", material);
            var updated = await _repository.UpdateAsync(material);
            // A null from UpdateAsync is read as a missing record and answered with 404.
            if (updated == null)
            {
                _logger.LogWarning("Study material not found for update with ID: {StudyMaterialId}", id);
                return NotFound(new { message = $"Study material with ID {id} not found" });
            }
            _logger.LogInformation("Study material updated successfully with ID: {StudyMaterialId}", id);
            return Ok(updated);
        }
        catch (Exception ex)
        {
            _logger.LogErrorWithObject(ex, "Error updating study material", "StudyMaterial", material);
            return StatusCode(500, new { message = "An error occurred while updating the study material" });
        }
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        try
        {
            _logger.LogInformation("Attempting to delete study material with ID: {StudyMaterialId}", id);
            var success = await _repository.DeleteAsync(id);
            // False from DeleteAsync means nothing was removed and gives 404; success gives 204
            // with an empty body.
            if (!success)
            {
                _logger.LogWarning("Study material not found for deletion with ID: {StudyMaterialId}", id);
                return NotFound(new { message = $"Study material with ID {id} not found" });
            }
            _logger.LogInformation("Study material deleted successfully with ID: {StudyMaterialId}", id);
            return NoContent();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting study material {StudyMaterialId}", id);
            return StatusCode(500, new { message = "An error occurred while deleting the study material" });
        }
    }

    /// <summary>
    /// The title is taken from the URL segment, and there is no empty-result check, so a search
    /// that matches nothing still returns 200 with an empty collection.
    /// </summary>
    [HttpGet("ByTitle/{title}")]
    public async Task<IActionResult> GetByTitle(string title)
    {
        try
        {
            _logger.LogInformation("Retrieving study materials by title: {Title}", title);
            var materials = await _repository.GetByTitleAsync(title);
            _logger.LogInformation("Found {Count} study materials with title: {Title}", materials.Count(), title);
            return Ok(materials);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving study materials by title: {Title}", title);
            return StatusCode(500, new { message = "An error occurred while retrieving study materials" });
        }
    }
}
