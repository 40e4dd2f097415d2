/*
 * Exposes an authenticated REST API under api/ClientInformation for reading, creating, updating,
 * activating or deactivating, and deleting client records, plus a per-client statistics view.
 * Reads and writes of the record itself go through ClientInformationRepository. The injected
 * OnlineEducationContext commits each write with SaveChangesAsync and queries the related users,
 * courses and roles. Each action wraps its work in a try block that logs the exception and returns
 * a 500 with a fixed message in place of exception details. The update action is the one path
 * where a concurrency exception can escape instead. Create and update apply the same name, code
 * and domain checks, in the same order, before writing.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using API.Services;
using DataLayer.Services;
using Models;
using DataLayer;

namespace API.Controllers;

/// <summary>
/// The [controller] token resolves to ClientInformation, and [Authorize] at class level applies to
/// every action, so unauthenticated requests never reach these methods; [ApiController] binds the
/// POST and PUT entity parameters from the body and answers invalid model state with an automatic
/// 400.
/// </summary>
[Route("api/[controller]")]
[ApiController]
[Authorize]
public class ClientInformationController : ControllerBase
{
    #region Properties
    /// <summary>
    /// Used directly for committing writes and for the counts over Users, Courses and Roles that
    /// the delete guard and the statistics endpoint need.
    /// </summary>
    private readonly OnlineEducationContext _context;
    private readonly ClientInformationRepository _repository;
    private readonly ILogger<ClientInformationController> _logger;
    #endregion

    #region Constructor

    public ClientInformationController(
        OnlineEducationContext context,
        ClientInformationRepository repository,
        ILogger<ClientInformationController> logger)
    {
        _context = context;
        _repository = repository;
        _logger = logger;
    }
    #endregion
    #region Special Endpoints
    /// <summary>
    /// Returns whatever the repository yields for all records, with no filtering or paging applied
    /// here.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<IEnumerable<Models.ClientInformation>>> GetClientInformations()
    {
        try
        {
            var clientInformations = await _repository.GetAllAsync();
            return Ok(clientInformations);
        }
        catch (Exception ex)
        {
            // The exception and its stack trace go to the log, while the caller receives only the
            // fixed message below.
            _logger.LogError(ex, "Error retrieving ClientInformations");
            return StatusCode(500, "Internal server error while retrieving ClientInformations");
        }
    }

    /// <summary>
    /// Literal segments such as active, expiring and expired take precedence over the {id} template
    /// in attribute routing, so GET api/ClientInformation/active reaches this action rather than
    /// the ID lookup.
    /// </summary>
    [HttpGet("active")]
    public async Task<ActionResult<IEnumerable<Models.ClientInformation>>> GetActiveClientInformations()
    {
        try
        {
            var clientInformations = await _repository.GetActiveClientInformationsAsync();
            return Ok(clientInformations);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving active ClientInformations");
            return StatusCode(500, "Internal server error while retrieving active ClientInformations");
        }
    }

    #endregion

    #region Select Endpoints
    /// <summary>
    /// The id is bound as a Guid, so a path segment that is not a valid GUID fails model binding
    /// and gets the automatic 400 before this body runs.
    /// </summary>
    [HttpGet("{id}")]
    public async Task<ActionResult<Models.ClientInformation>> GetClientInformation(Guid id)
    {
        try
        {
            var clientInformation = await _repository.GetByIdAsync(id);
            // A null from the repository is the only not-found signal and becomes a 404 naming the
            // requested ID.
            if (clientInformation == null)
            {
                return NotFound($"ClientInformation with ID {id} not found");
            }

            return Ok(clientInformation);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving ClientInformation with ID: {Id}", id);
            return StatusCode(500, "Internal server error while retrieving ClientInformation");
        }
    }

    /// <summary>
    /// The code/ and domain/ prefixes keep these lookups from colliding with the {id} route; the
    /// string is passed to the repository as received, without trimming or validation here.
    /// </summary>
    [HttpGet("code/{code}")]
    public async Task<ActionResult<Models.ClientInformation>> GetClientInformationByCode(string code)
    {
        try
        {
            var clientInformation = await _repository.GetByCodeAsync(code);
            if (clientInformation == null)
            {
                return NotFound($"ClientInformation with code '{code}' not found");
            }

            return Ok(clientInformation);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving ClientInformation with code: {Code}", code);
            return StatusCode(500, "Internal server error while retrieving ClientInformation");
        }
    }

    [HttpGet("domain/{domain}")]
    public async Task<ActionResult<Models.ClientInformation>> GetClientInformationByDomain(string domain)
    {
        try
        {
            var clientInformation = await _repository.GetByDomainAsync(domain);
            if (clientInformation == null)
            {
                return NotFound($"ClientInformation with domain '{domain}' not found");
            }

            return Ok(clientInformation);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving ClientInformation with domain: {Domain}", domain);
            return StatusCode(500, "Internal server error while retrieving ClientInformation");
        }
    }
    #endregion

    #region Search Endpoints
    /// <summary>
    /// days comes from the query string and defaults to 30 when absent, e.g. GET
    /// api/ClientInformation/expiring?days=7 passes 7; there is no range check here, so zero or
    /// negative values reach the repository unchanged.
    /// </summary>
    [HttpGet("expiring")]
    public async Task<ActionResult<IEnumerable<Models.ClientInformation>>> GetExpiringSubscriptions([FromQuery] int days = 30)
    {
        try
        {
            var clientInformations = await _repository.GetExpiringSubscriptionsAsync(days);
            return Ok(clientInformations);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving ClientInformations with expiring subscriptions");
            return StatusCode(500, "Internal server error while retrieving expiring ClientInformations");
        }
    }

    [HttpGet("expired")]
    public async Task<ActionResult<IEnumerable<Models.ClientInformation>>> GetExpiredClientInformations()
    {
        try
        {
            var clientInformations = await _repository.GetExpiredClientInformationsAsync();
            return Ok(clientInformations);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving expired ClientInformations");
            return StatusCode(500, "Internal server error while retrieving expired ClientInformations");
        }
    }

    /// <summary>
    /// tier is free text from the path and the result is not null-checked, so an unknown tier still
    /// produces a 200 with whatever the repository returns.
    /// </summary>
    [HttpGet("tier/{tier}")]
    public async Task<ActionResult<IEnumerable<Models.ClientInformation>>> GetClientInformationsByTier(string tier)
    {
        try
        {
            var clientInformations = await _repository.GetBySubscriptionTierAsync(tier);
            return Ok(clientInformations);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving ClientInformations with tier: {Tier}", tier);
            return StatusCode(500, "Internal server error while retrieving ClientInformations");
        }
    }
    #endregion

    #region Create Endpoints
    /// <summary>
    /// The checks run in order: name, then code uniqueness, then domain uniqueness. Each returns
    /// early, so a blank name is rejected before any database query runs, and blank codes or
    /// domains skip their uniqueness query entirely.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult<Models.ClientInformation>> CreateClientInformation(Models.ClientInformation ClientInformation)
    {
        try
        {
            // Validate name
            if (string.IsNullOrWhiteSpace(ClientInformation.Name))
            {
                return BadRequest("ClientInformation name is required");
            }

            // Check if ClientInformation code already exists (if code is provided)
            if (!string.IsNullOrWhiteSpace(ClientInformation.ClientInformationCode))
            {
                var codeExists = await _repository.ClientInformationCodeExistsAsync(ClientInformation.ClientInformationCode);
                if (codeExists)
                {
                    return Conflict($"ClientInformation code '{ClientInformation.ClientInformationCode}' already exists");
                }
            }

            // Check if domain already exists (if domain is provided)
            if (!string.IsNullOrWhiteSpace(ClientInformation.Domain))
            {
                var domainExists = await _repository.DomainExistsAsync(ClientInformation.Domain);
                if (domainExists)
                {
                    return Conflict($"Domain '{ClientInformation.Domain}' already exists");
                }
            }

            // Set timestamps
            ClientInformation.CreatedAt = DateTime.UtcNow;
            // Both timestamps come from the server clock and overwrite anything the client sent;
            // they are two separate UtcNow reads, so they can differ by a few ticks.
            ClientInformation.UpdatedAt = DateTime.UtcNow;

            // Generate new ID if not provided
            if (ClientInformation.Id == Guid.Empty)
            {
                // A client-supplied non-empty Id is kept as is; only Guid.Empty, which is also
                // what an omitted Id binds to, triggers generation.
                ClientInformation.Id = Guid.NewGuid();
            }

            // The Id must be final before this point, because the log line and the Location header
            // below both read it.
            await _repository.AddAsync(ClientInformation);
            await _context.SaveChangesAsync();

            _logger.LogInformation("Created new ClientInformation: {Name} (ID: {Id})", ClientInformation.Name, ClientInformation.Id);

            // Produces a 201 whose Location header is built from the GetClientInformation route
            // with this Id, e.g. api/ClientInformation/{new id}, and whose body is the saved
            // entity.
            return CreatedAtAction(nameof(GetClientInformation), new { id = ClientInformation.Id }, ClientInformation);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating ClientInformation");
            return StatusCode(500, "Internal server error while creating ClientInformation");
        }
    }
    #endregion

    #region Update Endpoints
    [HttpPut("{id}")]
    public async Task<IActionResult> UpdateClientInformation(Guid id, Models.ClientInformation ClientInformation)
    {
        // This check sits outside the try block, so a route ID that differs from the body's Id
        // returns 400 without touching the database.
        if (id != ClientInformation.Id)
        {
            return BadRequest("ID mismatch");
        }

        try
        {
            // The stored record is loaded first, both to give a 404 for unknown IDs and to supply
            // the original CreatedAt copied below.
            var existingClientInformation = await _repository.GetByIdAsync(id);
            if (existingClientInformation == null)
            {
                return NotFound($"ClientInformation with ID {id} not found");
            }

            // Validate name
            if (string.IsNullOrWhiteSpace(ClientInformation.Name))
            {
                return BadRequest("ClientInformation name is required");
            }

            // Check for duplicate ClientInformation code (excluding current ClientInformation)
            if (!string.IsNullOrWhiteSpace(ClientInformation.ClientInformationCode))
            {
                var codeExists = await _repository.ClientInformationCodeExistsAsync(ClientInformation.ClientInformationCode, id);
                if (codeExists)
                {
                    return Conflict($"ClientInformation code '{ClientInformation.ClientInformationCode}' already exists");
                }
            }

            // Check for duplicate domain (excluding current ClientInformation)
            if (!string.IsNullOrWhiteSpace(ClientInformation.Domain))
            {
                var domainExists = await _repository.DomainExistsAsync(ClientInformation.Domain, id);
                if (domainExists)
                {
                    return Conflict($"Domain '{ClientInformation.Domain}' already exists");
                }
            }

            // Preserve creation timestamp and update modification timestamp
            ClientInformation.CreatedAt = existingClientInformation.CreatedAt;
            ClientInformation.UpdatedAt = DateTime.UtcNow;

            // The incoming object, not existingClientInformation, is what the repository receives,
            // which is why CreatedAt had to be copied across from the loaded record first.
            await _repository.UpdateAsync(ClientInformation);
            await _context.SaveChangesAsync();

            _logger.LogInformation("Updated ClientInformation: {Name} (ID: {Id})", ClientInformation.Name, ClientInformation.Id);

            return NoContent();
        }
        catch (DbUpdateConcurrencyException)
        {
            // On a concurrency conflict the record's existence is rechecked, and a record that has
            // vanished gives 404. Otherwise the bare throw rethrows with the original stack, and
            // because the sibling catch below does not handle exceptions thrown from this catch,
            // it propagates out of the action to the ASP.NET Core pipeline.
            if (!await ClientInformationExists(id))
            {
                return NotFound($"ClientInformation with ID {id} not found");
            }
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating ClientInformation with ID: {Id}", id);
            return StatusCode(500, "Internal server error while updating ClientInformation");
        }
    }
    #endregion

    #region Delete Endpoints
    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteClientInformation(Guid id)
    {
        try
        {
            // Prevent deletion of default ClientInformation
            if (id == PreloadedData.DefaultClientId)
            {
                // Because this guard runs before the lookup, a request for the default ID returns
                // 400 even if that record does not exist.
                return BadRequest("Cannot delete the default ClientInformation");
            }

            var clientInformation = await _repository.GetByIdAsync(id);
            if (clientInformation == null)
            {
                return NotFound($"ClientInformation with ID {id} not found");
            }

            // Check if ClientInformation has users, courses or roles
            var hasUsers = await _context.Users.AnyAsync(u => u.ClientInformationId == id);
            var hasCourses = await _context.Courses.AnyAsync(c => c.ClientInformationId == id);
            var hasRoles = await _context.Roles.AnyAsync(r => r.ClientInformationId == id);
            // All three existence queries run one after another before this test, since they are
            // awaited in turn on one context; any single match blocks the delete.
            if (hasUsers || hasCourses || hasRoles)
            {
                return BadRequest("Cannot delete ClientInformation with associated users, courses, or roles. Please remove or reassign them first.");
            }

            // DeleteAsync receives only the ID; the entity loaded above is kept so its Name can
            // still be logged after the commit.
            await _repository.DeleteAsync(id);
            await _context.SaveChangesAsync();

            _logger.LogInformation("Deleted ClientInformation: {Name} (ID: {Id})", clientInformation.Name, clientInformation.Id);

            return NoContent();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting ClientInformation with ID: {Id}", id);
            return StatusCode(500, "Internal server error while deleting ClientInformation");
        }
    }
    #endregion

    #region Patch Endpoints
    /// <summary>
    /// Changes only IsActive and UpdatedAt, taking the new state from the query string, e.g. PATCH
    /// api/ClientInformation/{id}/status?isActive=false; no name, code or domain checks run on this
    /// path.
    /// </summary>
    [HttpPatch("{id}/status")]
    public async Task<IActionResult> UpdateClientInformationStatus(Guid id, [FromQuery] bool isActive)
    {
        try
        {
            var clientInformation = await _repository.GetByIdAsync(id);
            if (clientInformation == null)
            {
                return NotFound($"ClientInformation with ID {id} not found");
            }

            clientInformation.IsActive = isActive;
            clientInformation.UpdatedAt = DateTime.UtcNow;
            
            await _repository.UpdateAsync(clientInformation);
            await _context.SaveChangesAsync();

            _logger.LogInformation("Updated ClientInformation status: {Name} (ID: {Id}) to {Status}", 
                clientInformation.Name, clientInformation.Id, isActive ? "Active" : "Inactive");

            return NoContent();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating ClientInformation status with ID: {Id}", id);
            return StatusCode(500, "Internal server error while updating ClientInformation status");
        }
    }
    #endregion

    #region Other Endpoints
    /// <summary>
    /// Builds an anonymous object from the record plus five separate count queries, awaited one at
    /// a time on the shared context; the limits such as MaxUsers are reported alongside the counts
    /// without being compared to them.
    /// </summary>
    [HttpGet("{id}/statistics")]
    public async Task<ActionResult<object>> GetClientInformationStatistics(Guid id)
    {
        try
        {
            var clientInformation = await _repository.GetByIdAsync(id);
            if (clientInformation == null)
            {
                return NotFound($"ClientInformation with ID {id} not found");
            }

            var userCount = await _context.Users.CountAsync(u => u.ClientInformationId == id);
            var activeUserCount = await _context.Users.CountAsync(u => u.ClientInformationId == id && u.IsActive);
            var courseCount = await _context.Courses.CountAsync(c => c.ClientInformationId == id);
            var activeCourseCount = await _context.Courses.CountAsync(c => c.ClientInformationId == id && c.IsActive);
            var roleCount = await _context.Roles.CountAsync(r => r.ClientInformationId == id);

            // DaysRemaining subtracts the current UTC time from the end date and casts the
            // fractional TotalDays to int, which truncates toward zero: 10.7 days ahead gives 10,
            // 0.5 days past gives 0, and 3.2 days past gives -3; it is null when no end date is
            // set.
            var statistics = new
            {
                ClientInformationId = id,
                ClientInformationName = clientInformation.Name,
                TotalUsers = userCount,
                ActiveUsers = activeUserCount,
                TotalCourses = courseCount,
                ActiveCourses = activeCourseCount,
                TotalRoles = roleCount,
                SubscriptionTier = clientInformation.SubscriptionTier,
                MaxUsers = clientInformation.MaxUsers,
                MaxStorageGB = clientInformation.MaxStorageGB,
                SubscriptionEndDate = clientInformation.SubscriptionEndDate,
                DaysRemaining = clientInformation.SubscriptionEndDate.HasValue 
                    ? (int?)(clientInformation.SubscriptionEndDate.Value - DateTime.UtcNow).TotalDays 
                    : null
            };

            return Ok(statistics);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving ClientInformation statistics for ID: {Id}", id);
            return StatusCode(500, "Internal server error while retrieving ClientInformation statistics");
        }
    }
    #endregion

    /// <summary>
    /// Queries the entity set directly rather than through the repository, and is called only from
    /// the concurrency handler in UpdateClientInformation.
    /// </summary>
    private async Task<bool> ClientInformationExists(Guid id)
    {
        return await _context.Set<Models.ClientInformation>().AnyAsync(e => e.Id == id);
    }
}
