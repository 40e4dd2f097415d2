/*
 * Serves module records under api/Module: list, fetch by id, create, update, delete, and search by
 * title. Each action makes one awaited call on IModuleRepository. A null entity or false delete
 * becomes 404, a null from AddAsync becomes 500, and any thrown exception is logged and replaced
 * by a 500 with a generic message. Unlike instructors, modules are stored as received: this
 * controller assigns no Id or timestamps, so those values come from the request body or the
 * repository.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DataLayer.Interfaces;
using Models;
using API.Utilities;

namespace API.Controllers
{
    /// <summary>
    /// With [ApiController], the framework validates the model and binds complex parameters such as
    /// Module from the JSON body, answering 400 before the action runs when that fails.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class ModuleController : ControllerBase
    {
        /// <summary>
        /// The only data source for every action; no other state is shared between requests.
        /// </summary>
        private readonly IModuleRepository _repository;
        private readonly ILogger<ModuleController> _logger;

        public ModuleController(IModuleRepository repository, ILogger<ModuleController> logger)
        {
            _repository = repository;
            _logger = logger;
        }

        [HttpGet]
        public async Task<IActionResult> GetAll()
        {
            try
            {
                _logger.LogInformation("Retrieving all modules");
                var modules = await _repository.GetAllAsync();
                // An empty sequence still returns 200 with an empty array, never 404.
                _logger.LogInformation("Successfully retrieved {Count} modules", modules.Count());
                return Ok(modules);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving all modules");
                return StatusCode(500, new { Error = "An error occurred while retrieving modules" });
            }
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetById(Guid id)
        {
            try
            {
                _logger.LogInformation("Retrieving module by ID: {ModuleId}", id);
                var module = await _repository.GetByIdAsync(id);
                // Null is the only not-found signal; it gives 404, while exceptions fall to the
                // catch and give 500.
                if (module == null)
                {
                    _logger.LogWarning("Module not found with ID: {ModuleId}", id);
                    return NotFound(new { Error = $"Module with ID {id} not found" });
                }

                _logger.LogInformationWithObject("Module retrieved successfully", "Module", module);
                return Ok(module);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving module {ModuleId}", id);
                return StatusCode(500, new { Error = "An error occurred while retrieving the module" });
            }
        }

        [HttpPost]
        public async Task<IActionResult> Create(Module module)
        {
            try
            {
                _logger.LogInformationWithObject("Creating new module", "Module", module);
                
                // The body reaches the repository unchanged, and the Location header below uses
                // created.Id, so it reflects the id the repository returns rather than the one
                // sent.
                var created = await _repository.AddAsync(module);
                if (created == null)
                {
                    _logger.LogError("Failed to create module");
                    return StatusCode(500, new { Error = "Failed to create module" });
                }

                _logger.LogInformation("Module created successfully with ID: {ModuleId}, Title: {Title}", created.Id, created.Title);
                // Returns 201 with a Location pointing at GetById, e.g. api/Module/{created.Id},
                // and the stored module as the body.
                return CreatedAtAction(nameof(GetById), new { id = created.Id }, created);
            }
            catch (Exception ex)
            {
                _logger.LogErrorWithObject(ex, "Error creating module", "Module", module);
                return StatusCode(500, new { Error = "An error occurred while creating the module" });
            }
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> Update(Guid id, Module module)
        {
            // Runs outside the try, so route id A with body Id B returns 400 without an error log
            // or any repository call.
            if (id != module.Id)
            {
                _logger.LogWarning("ID mismatch in update request. URL ID: {UrlId}, Body ID: {BodyId}", id, module.Id);
                return BadRequest(new { Error = "ID mismatch" });
            }

            try
            {
                _logger.LogInformationWithObject("Updating module", "Module", module);
                
                // No field is changed before this call, including timestamps, so the repository
                // receives the request body exactly as bound.
                var updated = await _repository.UpdateAsync(module);
                if (updated == null)
                {
                    _logger.LogWarning("Module not found for update with ID: {ModuleId}", id);
                    return NotFound(new { Error = $"Module with ID {id} not found" });
                }

                // Title is read from the entity the repository returned, not from the request
                // body.
                _logger.LogInformation("Module updated successfully with ID: {ModuleId}, Title: {Title}", id, updated.Title);
                return Ok(updated);
            }
            catch (Exception ex)
            {
                _logger.LogErrorWithObject(ex, "Error updating module", "Module", module);
                return StatusCode(500, new { Error = "An error occurred while updating the module" });
            }
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(Guid id)
        {
            try
            {
                _logger.LogInformation("Attempting to delete module with ID: {ModuleId}", id);
                
                // False means no such module and maps to 404; true gives 204 with no body.
                bool deleted = await _repository.DeleteAsync(id);
                if (!deleted)
                {
                    _logger.LogWarning("Module not found for deletion with ID: {ModuleId}", id);
                    return NotFound(new { Error = $"Module with ID {id} not found" });
                }

                _logger.LogInformation("Module deleted successfully with ID: {ModuleId}", id);
                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting module {ModuleId}", id);
                return StatusCode(500, new { Error = "An error occurred while deleting the module" });
            }
        }

        /// <summary>
        /// The title is one route segment decoded by routing; how it is matched is up to
        /// GetByTitleAsync.
        /// </summary>
        [HttpGet("ByTitle/{title}")]
        public async Task<IActionResult> GetByTitle(string title)
        {
            try
            {
                _logger.LogInformation("Retrieving modules by title: {Title}", title);
                var modules = await _repository.GetByTitleAsync(title);
                // No matches still give 200 with an empty array rather than 404.
                _logger.LogInformation("Found {Count} modules with title: {Title}", modules.Count(), title);
                return Ok(modules);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving modules by title: {Title}", title);
                return StatusCode(500, new { Error = "An error occurred while retrieving modules" });
            }
        }
    }
}
