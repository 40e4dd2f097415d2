/*
 * Catches any exception thrown further down the pipeline, logs it with request details and each
 * nested inner exception, and turns it into a JSON error body whose status code depends on the
 * exception type. InvokeAsync only awaits the next delegate and hands failures to
 * HandleExceptionAsync. That method logs first, then either rethrows when the response has already
 * started or asks DetermineErrorResponse for a status and ErrorResponse to serialize. The hosting
 * environment decides how much is exposed: exception messages, stack traces and indented JSON
 * appear only in development.
 */
using System.Net;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace API.Middleware;

/// <summary>
/// Middleware for comprehensive exception handling with detailed logging and standardized error responses
/// </summary>
public class ExceptionHandlingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<ExceptionHandlingMiddleware> _logger;
    private readonly IHostEnvironment _env;

    public ExceptionHandlingMiddleware(
        RequestDelegate next,
        ILogger<ExceptionHandlingMiddleware> logger,
        IHostEnvironment env)
    {
        _next = next;
        _logger = logger;
        _env = env;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await _next(context);
        }
        catch (Exception exception)
        {
            await HandleExceptionAsync(context, exception);
        }
    }

    /// <summary>
    /// The correlation ID is read from the response headers, where RequestResponseLoggingMiddleware
    /// appends it. When no such header has been set, it falls back to the request's
    /// TraceIdentifier. The same value is written to both the log entry and the JSON body, so the
    /// two can be matched.
    /// </summary>
    private async Task HandleExceptionAsync(HttpContext context, Exception exception)
    {
        // Get correlation ID from context
        var correlationId = context.Response.Headers["X-Correlation-ID"].FirstOrDefault() 
            ?? context.TraceIdentifier;

        // Log exception with rich context
        _logger.LogError(exception,
            "Unhandled Exception | CorrelationId: {CorrelationId} | RequestId: {RequestId} | " +
            "Method: {Method} | Path: {Path} | QueryString: {QueryString} | RemoteIP: {RemoteIP} | " +
            "User: {User} | ExceptionType: {ExceptionType} | Message: {Message} | StackTrace: {StackTrace}",
            correlationId,
            context.TraceIdentifier,
            context.Request.Method,
            context.Request.Path,
            context.Request.QueryString,
            context.Connection.RemoteIpAddress?.ToString() ?? "Unknown",
            context.User?.Identity?.Name ?? "Anonymous",
            exception.GetType().Name,
            exception.Message,
            exception.StackTrace);

        // Log inner exceptions if present
        var innerException = exception.InnerException;
        // Levels count from 1 at the direct inner exception. For A wrapping B wrapping C, B is
        // logged at level 1 and C at level 2, each with type and message but no stack trace.
        int level = 1;
        while (innerException != null)
        {
            _logger.LogError(
                "Inner Exception Level {Level} | Type: {ExceptionType} | Message: {Message}",
                level,
                innerException.GetType().Name,
                innerException.Message);
            
            innerException = innerException.InnerException;
            level++;
        }

        // A response already under way can no longer carry the error body: let the server abort it
        if (context.Response.HasStarted)
        {
            // ExceptionDispatchInfo.Throw rethrows the same exception with its original stack
            // trace intact, after it has already been logged above.
            ExceptionDispatchInfo.Throw(exception);
        }

        // Determine HTTP status code and error response
        var (statusCode, errorResponse) = DetermineErrorResponse(exception, correlationId);

        // Set response status code
        context.Response.StatusCode = (int)statusCode;
        // Status code and content type can only be set before the body starts, which is why the
        // HasStarted check must come before these assignments.
        context.Response.ContentType = "application/json";

        // Serialize and send error response
        var jsonResponse = JsonSerializer.Serialize(errorResponse, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = _env.IsDevelopment()
        });

        // The value is typed as object, so System.Text.Json serializes the runtime ErrorResponse
        // properties with camelCase names such as statusCode and correlationId. The options object
        // is created anew for each error.
        await context.Response.WriteAsync(jsonResponse);
    }

    /// <summary>
    /// Determines appropriate HTTP status code and error response based on exception type
    /// </summary>
    private (HttpStatusCode statusCode, object errorResponse) DetermineErrorResponse(
        Exception exception, 
        string correlationId)
    {
        // Arms are tested top to bottom and also match derived types. ArgumentOutOfRangeException
        // lands in the 400 arm, ObjectDisposedException (derived from InvalidOperationException)
        // lands in the 409 arm, and anything unmatched becomes 500. Outside development the 4xx
        // arms send a null Detail, while the 500 arm sends a generic support message instead of
        // the exception text.
        return exception switch
        {
            // 400 Bad Request - Validation errors
            ArgumentNullException or ArgumentException => (
                HttpStatusCode.BadRequest,
                new ErrorResponse
                {
                    StatusCode = 400,
                    Message = "Invalid request parameters",
                    Detail = _env.IsDevelopment() ? exception.Message : null,
                    CorrelationId = correlationId,
                    Timestamp = DateTime.UtcNow
                }),

            // 404 Not Found
            KeyNotFoundException => (
                HttpStatusCode.NotFound,
                new ErrorResponse
                {
                    StatusCode = 404,
                    Message = "Resource not found",
                    Detail = _env.IsDevelopment() ? exception.Message : null,
                    CorrelationId = correlationId,
                    Timestamp = DateTime.UtcNow
                }),

            // 403 Forbidden
            UnauthorizedAccessException => (
                HttpStatusCode.Forbidden,
                new ErrorResponse
                {
                    StatusCode = 403,
                    Message = "Access denied",
                    Detail = _env.IsDevelopment() ? exception.Message : null,
                    CorrelationId = correlationId,
                    Timestamp = DateTime.UtcNow
                }),

            // 409 Conflict - Duplicate entry or business logic violations
            InvalidOperationException => (
                HttpStatusCode.Conflict,
                new ErrorResponse
                {
                    StatusCode = 409,
                    Message = "Operation conflict",
                    Detail = _env.IsDevelopment() ? exception.Message : null,
                    CorrelationId = correlationId,
                    Timestamp = DateTime.UtcNow
                }),

            // 500 Internal Server Error - Catch-all for unexpected exceptions
            _ => (
                HttpStatusCode.InternalServerError,
                new ErrorResponse
                {
                    StatusCode = 500,
                    Message = "An unexpected error occurred",
                    Detail = _env.IsDevelopment() ? exception.Message : "Please contact support if the problem persists",
                    CorrelationId = correlationId,
                    Timestamp = DateTime.UtcNow,
                    StackTrace = _env.IsDevelopment() ? exception.StackTrace : null
                })
        };
    }

    /// <summary>
    /// Standardized error response model
    /// </summary>
    private class ErrorResponse
    {
        /// <summary>
        /// This duplicates the HTTP status as a number in the body, so clients can read it without
        /// inspecting the response line.
        /// </summary>
        public int StatusCode { get; set; }
        public string Message { get; set; } = string.Empty;
        public string? Detail { get; set; }
        public string CorrelationId { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Only the 500 arm fills StackTrace, and only in development; every other response leaves
        /// it null.
        /// </summary>
        public string? StackTrace { get; set; }
    }
}
