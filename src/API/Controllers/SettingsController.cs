/*
 * Exposes HTTP endpoints for reading and maintaining settings records, handing every read and
 * write to the injected settings repository. Each action wraps its repository call in a try/catch.
 * A thrown exception is logged with its details, and the client receives only a 500 status with a
 * fixed error object. Create and Update set the Id and timestamp fields on the server side before
 * the record is saved. Reading the active settings is open to any authenticated caller, while
 * every other action also requires the Admin role.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DataLayer.Interfaces;
using Models;

namespace API.Controllers
{
    /// <summary>
    /// The class-level Authorize rejects unauthenticated callers on every action. Each action
    /// except GetActive adds its own Admin role requirement on top of that.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class SettingsController : ControllerBase
    {
        /// <summary>
        /// This repository is the only data source the controller uses. Every action makes a single
        /// call to it or, in Update, two calls.
        /// </summary>
        private readonly ISettingsRepository _repository;
        private readonly ILogger<SettingsController> _logger;

        public SettingsController(ISettingsRepository repository, ILogger<SettingsController> logger)
        {
            _repository = repository;
            _logger = logger;
        }

        [HttpGet]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> GetAll()
        {
            try
            {
                var settings = await _repository.GetAllAsync();
                return Ok(settings);
            }
            catch (Exception ex)
            {
                // The exception goes only to the log. The response body is a fixed message, so
                // internal details do not reach the client.
                _logger.LogError(ex, "Error getting all settings");
                return StatusCode(500, new { error = "Error retrieving settings" });
            }
        }

        /// <summary>
        /// This action carries only the class-level Authorize, so any signed-in user can read it.
        /// The literal "active" segment takes routing precedence over the "{id}" template below.
        /// </summary>
        [HttpGet("active")]
        public async Task<IActionResult> GetActive()
        {
            try
            {
                var settings = await _repository.GetActiveSettingsAsync();
                // A null from the repository means no settings are currently active, and the
                // client receives 404 rather than an empty 200.
                if (settings == null)
                {
                    return NotFound(new { error = "No active settings found" });
                }
                return Ok(settings);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting active settings");
                return StatusCode(500, new { error = "Error retrieving active settings" });
            }
        }

        /// <summary>
        /// This action is also the route target that Create uses to build the Location header of
        /// its 201 response.
        /// </summary>
        [HttpGet("{id}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> GetById(Guid id)
        {
            try
            {
                var settings = await _repository.GetByIdAsync(id);
                if (settings == null)
                {
                    return NotFound(new { error = "Settings not found" });
                }
                return Ok(settings);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting settings by ID: {Id}", id);
                return StatusCode(500, new { error = "Error retrieving settings" });
            }
        }

        [HttpPost]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> Create([FromBody] Settings settings)
        {
            try
            {
                if (settings == null)
                {
                    return BadRequest(new { error = "Settings data is required" });
                }

                // Any Id, CreatedAt or UpdatedAt sent by the client is overwritten, so the server
                // alone decides identity and timestamps. Both timestamps come from separate UtcNow
                // calls.
                settings.Id = Guid.NewGuid();
                settings.CreatedAt = DateTime.UtcNow;
                settings.UpdatedAt = DateTime.UtcNow;

                var created = await _repository.AddAsync(settings);
                // The response is 201 with a Location pointing at GetById for the new Id, for
                // example api/Settings/{new id}, and the saved entity as its body.
                return CreatedAtAction(nameof(GetById), new { id = created.Id }, created);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating settings");
                return StatusCode(500, new { error = "Error creating settings" });
            }
        }

        [HttpPut("{id}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> Update(Guid id, [FromBody] Settings settings)
        {
            try
            {
                if (settings == null)
                {
                    return BadRequest(new { error = "Settings data is required" });
                }

                // The route id and the body Id must match. Route A with body Id B returns 400
                // before the repository is touched.
                if (id != settings.Id)
                {
                    return BadRequest(new { error = "ID mismatch" });
                }

                var existing = await _repository.GetByIdAsync(id);
                if (existing == null)
                {
                    return NotFound(new { error = "Settings not found" });
                }

                // The stored CreatedAt is copied over the one from the body, so an update can
                // never change the creation time. Only UpdatedAt is refreshed.
                settings.CreatedAt = existing.CreatedAt;
                settings.UpdatedAt = DateTime.UtcNow;

                var updated = await _repository.UpdateAsync(settings);
                return Ok(updated);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating settings with ID: {Id}", id);
                return StatusCode(500, new { error = "Error updating settings" });
            }
        }

        [HttpDelete("{id}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> Delete(Guid id)
        {
            try
            {
                var result = await _repository.DeleteAsync(id);
                // DeleteAsync reports whether a record was removed. False is treated as an unknown
                // id and answered with 404.
                if (!result)
                {
                    return NotFound(new { error = "Settings not found" });
                }
                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting settings with ID: {Id}", id);
                return StatusCode(500, new { error = "Error deleting settings" });
            }
        }

        /// <summary>
        /// The repository result goes straight to Ok with no null or empty check, so an unmatched
        /// platform name still returns 200.
        /// </summary>
        [HttpGet("platform/{platformName}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> GetByPlatformName(string platformName)
        {
            try
            {
                var settings = await _repository.GetByPlatformNameAsync(platformName);
                return Ok(settings);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting settings by platform name: {PlatformName}", platformName);
                return StatusCode(500, new { error = "Error retrieving settings" });
            }
        }

        /// <summary>
        /// As with the platform lookup, an unmatched institution name still yields 200 with
        /// whatever the repository returns.
        /// </summary>
        [HttpGet("institution/{institutionName}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> GetByInstitutionName(string institutionName)
        {
            try
            {
                var settings = await _repository.GetByInstitutionNameAsync(institutionName);
                return Ok(settings);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting settings by institution name: {InstitutionName}", institutionName);
                return StatusCode(500, new { error = "Error retrieving settings" });
            }
        }
    }
}
