/*
 * Provides CRUD endpoints for answers plus lookups of all answers and only the correct answers for
 * a question, all through the answer repository. Every id segment carries a guid route constraint.
 * Create maps a foreign-key failure on the question to a 422, Update checks the route id against
 * the body and against an existing record before saving, and Delete reports a missing record
 * through the repository's boolean result.
 */
using DataLayer.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;

namespace API.Controllers
{
    /// <summary>
    /// [Authorize] applies to every action; [Produces] fixes the response content type to JSON.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    [Produces("application/json")]
    public class AnswerController : ControllerBase
    {
        private readonly IAnswerRepository _repository;
        private readonly ILogger<AnswerController> _logger;

        public AnswerController(IAnswerRepository repository, ILogger<AnswerController> logger)
        {
            _repository = repository;
            _logger = logger;
        }

        [HttpGet]
        [ProducesResponseType(typeof(IEnumerable<Models.Answer>), 200)]
        public async Task<IActionResult> GetAll()
        {
            var answers = await _repository.GetAllAsync();
            return Ok(answers);
        }

        /// <summary>
        /// The :guid constraint means a non-Guid value never matches this route, so the caller gets
        /// a 404 from routing rather than a binding error.
        /// </summary>
        [HttpGet("{id:guid}")]
        [ProducesResponseType(typeof(Models.Answer), 200)]
        [ProducesResponseType(404)]
        public async Task<IActionResult> GetById(Guid id)
        {
            var answer = await _repository.GetByIdAsync(id);
            if (answer == null)
            {
                return NotFound(new { message = $"Answer {id} not found." });
            }

            return Ok(answer);
        }

        [HttpGet("question/{questionId:guid}")]
        [ProducesResponseType(typeof(IEnumerable<Models.Answer>), 200)]
        public async Task<IActionResult> GetByQuestion(Guid questionId)
        {
            var answers = await _repository.GetByQuestionIdAsync(questionId);
            return Ok(answers);
        }

        /// <summary>
        /// Which answers count as correct is decided by the repository query; an unknown question
        /// id returns 200 with whatever the repository yields.
        /// </summary>
        [HttpGet("question/{questionId:guid}/correct")]
        [ProducesResponseType(typeof(IEnumerable<Models.Answer>), 200)]
        public async Task<IActionResult> GetCorrectByQuestion(Guid questionId)
        {
            var answers = await _repository.GetCorrectAnswersByQuestionIdAsync(questionId);
            return Ok(answers);
        }

        [HttpPost]
        [ProducesResponseType(typeof(Models.Answer), 201)]
        [ProducesResponseType(400)]
        [ProducesResponseType(422)]
        public async Task<IActionResult> Create([FromBody] Models.Answer answer)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                // Only DbUpdateException is caught below; any other exception propagates out of
                // the action.
                var created = await _repository.AddAsync(answer);
                _logger.LogInformation("Answer {Id} created for Question {QuestionId}", created.Id, created.QuestionId);
                return CreatedAtAction(nameof(GetById), new { id = created.Id }, created);
            }
            catch (DbUpdateException ex)
            {
                // A missing inner exception becomes an empty string so the Contains checks below
                // never see null.
                var inner = ex.InnerException?.Message ?? string.Empty;
                // Matching is on the database error text and is case-sensitive, e.g. a message
                // naming constraint "FK_Answers_Questions" yields 422, while one mentioning only
                // "Questions" with a capital Q falls through to 500.
                if (inner.Contains("FK_Answers_Questions") || inner.Contains("questions"))
                {
                    return UnprocessableEntity(new { message = $"QuestionId '{answer.QuestionId}' does not exist." });
                }
                _logger.LogError(ex, "Database error creating Answer");
                // Unlike the other errors here, the 500 body includes the inner database message
                // in detail.
                return StatusCode(500, new { message = "A database error occurred.", detail = inner });
            }
        }

        [HttpPut("{id:guid}")]
        [ProducesResponseType(typeof(Models.Answer), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        public async Task<IActionResult> Update(Guid id, [FromBody] Models.Answer answer)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // A mismatch is rejected before any database read, so the body cannot retarget a
            // different record than the URL names.
            if (id != answer.Id)
            {
                return BadRequest(new { message = "ID in URL does not match body." });
            }

            // Checking existence first turns an update of an unknown id into a 404 instead of
            // leaving it to UpdateAsync.
            var existing = await _repository.GetByIdAsync(id);
            if (existing == null)
            {
                return NotFound(new { message = $"Answer {id} not found." });
            }

            // The request body is passed to UpdateAsync, not the loaded record, so fields are
            // taken from the request.
            var updated = await _repository.UpdateAsync(answer);
            return Ok(updated);
        }

        [HttpDelete("{id:guid}")]
        [ProducesResponseType(204)]
        [ProducesResponseType(404)]
        public async Task<IActionResult> Delete(Guid id)
        {
            // DeleteAsync reports by its boolean result rather than by throwing, and false is
            // mapped to 404.
            var deleted = await _repository.DeleteAsync(id);
            if (!deleted)
            {
                return NotFound(new { message = $"Answer {id} not found." });
            }

            return NoContent();
        }
    }
}
