/*
 * Serves create, read, update, delete and title lookup for courses over HTTP, handing all data
 * access to the injected ICourseRepository. Each action logs the request, calls the repository,
 * maps its result to a status code and logs the outcome. A null or false result becomes 404,
 * except on create, where null becomes 500. Any exception is caught, logged with the exception and
 * turned into a 500 with a generic message, so callers never see error details. The class-level
 * Authorize requires an authenticated caller, and no action checks a role.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using API.Utilities;

using DataLayer.Interfaces;
using Models;

namespace API.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class CourseController : ControllerBase
    {
        /// <summary>
        /// This repository is the only data path, and the controller reads its null or false
        /// returns as a missing row.
        /// </summary>
        private readonly ICourseRepository _repository;
        private readonly ILogger<CourseController> _logger;

        public CourseController(ICourseRepository repository, ILogger<CourseController> logger)
        {
            _repository = repository;
            _logger = logger;
        }

        [HttpGet]
        public async Task<IActionResult> GetAll()
        {
            try
            {
                _logger.LogInformation("Retrieving all courses");
                var courses = await _repository.GetAllAsync();
                
                // {Count} is a message-template placeholder, so structured logging sinks can
                // record the number as a separate field rather than only as text.
                _logger.LogInformation("Successfully retrieved {Count} courses", courses.Count());
                return Ok(courses);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving all courses");
                return StatusCode(500, new { message = "An error occurred while retrieving courses" });
            }
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetById(Guid id)
        {
            try
            {
                _logger.LogInformation("Retrieving course by ID: {CourseId}", id);
                var course = await _repository.GetByIdAsync(id);
                
                // A null result means no course has that id, and the 404 body repeats the id for
                // the caller.
                if (course == null)
                {
                    _logger.LogWarning("Course not found with ID: {CourseId}", id);
                    return NotFound(new { message = $"Course with ID {id} not found" });
                }
                
                // LogInformationWithObject comes from API.Utilities and takes a message, a label
                // and the object to log.
                _logger.LogInformationWithObject("Course retrieved successfully", "Course", course);
                return Ok(course);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving course {CourseId}", id);
                return StatusCode(500, new { message = "An error occurred while retrieving the course" });
            }
        }

        [HttpPost]
        public async Task<IActionResult> Create(Course course)
        {
            try
            {
                _logger.LogInformationWithObject("Creating new course", "Course", course);
                // The course is passed on exactly as bound from the request body, and the response
                // is built from the entity the repository returns, not from the input.
                var createdCourse = await _repository.AddAsync(course);
                
                // A null result from AddAsync is reported as a server failure with 500 rather than
                // as a client error.
                if (createdCourse == null)
                {
                    _logger.LogError("Failed to create course");
                    return StatusCode(500, new { message = "Failed to create course" });
                }
                
                _logger.LogInformation("Course created successfully with ID: {CourseId}, Title: {Title}", createdCourse.Id, createdCourse.Title);
                // Answers 201 with a Location header built from GetById and the id the repository
                // assigned.
                return CreatedAtAction(nameof(GetById), new { id = createdCourse.Id }, createdCourse);
            }
            catch (Exception ex)
            {
                _logger.LogErrorWithObject(ex, "Error creating course", "Course", course);
                return StatusCode(500, new { message = "An error occurred while creating the course" });
            }
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> Update(Guid id, Course course)
        {
            // This check sits outside the try, so a mismatch logs only a warning carrying both ids
            // and returns 400 without reaching the error handler.
            if (id != course.Id)
            {
                _logger.LogWarning("ID mismatch in update request. URL ID: {UrlId}, Body ID: {BodyId}", id, course.Id);
                return BadRequest(new { message = "ID mismatch" });
            }

            try
            {
                _logger.LogInformationWithObject("Updating course", "Course", course);
                var updatedCourse = await _repository.UpdateAsync(course);
                
                // A null result from UpdateAsync means no course with that id exists, which gives
                // 404. On success the response carries the repository's updated entity rather than
                // the request body.
                if (updatedCourse == null)
                {
                    _logger.LogWarning("Course not found for update with ID: {CourseId}", id);
                    return NotFound(new { message = $"Course with ID {id} not found" });
                }
                
                _logger.LogInformation("Course updated successfully with ID: {CourseId}, Title: {Title}", id, updatedCourse.Title);
                return Ok(updatedCourse);
            }
            catch (Exception ex)
            {
                // The error log records the submitted course object alongside the exception, which
                // helps reproduce a failing update.
                _logger.LogErrorWithObject(ex, "Error updating course", "Course", course);
                return StatusCode(500, new { message = "An error occurred while updating the course" });
            }
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(Guid id)
        {
            try
            {
                _logger.LogInformation("Attempting to delete course with ID: {CourseId}", id);
                // DeleteAsync returns false for an unknown id, which maps to 404, while true maps
                // to 204 with no body.
                var deleted = await _repository.DeleteAsync(id);
                
                if (!deleted)
                {
                    _logger.LogWarning("Course not found for deletion with ID: {CourseId}", id);
                    return NotFound(new { message = $"Course with ID {id} not found" });
                }
                
                _logger.LogInformation("Course deleted successfully with ID: {CourseId}", id);
                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting course {CourseId}", id);
                return StatusCode(500, new { message = "An error occurred while deleting the course" });
            }
        }

        /// <summary>
        /// The literal ByTitle segment gives this action its own two-segment path, and the title
        /// arrives as a path segment the caller must URL-encode. Whether matching is exact or
        /// partial is left to GetByTitleAsync.
        /// </summary>
        [HttpGet("ByTitle/{title}")]
        public async Task<IActionResult> GetByTitle(string title)
        {
            try
            {
                _logger.LogInformation("Retrieving courses by title: {Title}", title);
                var courses = await _repository.GetByTitleAsync(title);
                
                _logger.LogInformation("Found {Count} courses with title: {Title}", courses.Count(), title);
                // An empty result still answers 200 with an empty list, unlike GetById, which
                // answers 404 when nothing is found.
                return Ok(courses);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving courses by title: {Title}", title);
                return StatusCode(500, new { message = "An error occurred while retrieving courses" });
            }
        }
    }
}
