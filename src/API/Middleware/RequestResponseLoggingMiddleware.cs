/*
 * Gives each request a correlation ID, then logs the incoming request and the outgoing response
 * inside a scope carrying that ID, along with the elapsed time. The response body is redirected
 * into a memory buffer so LogResponse can read it. In finally, the buffer is copied back to the
 * real stream even when the next delegate throws. Bodies are logged only for text-like content
 * types, and they pass through SanitizeSensitiveData, which masks the string values of a few
 * credential-like JSON keys first.
 */
using System.Text;

namespace API.Middleware;

/// <summary>
/// Middleware for logging HTTP request and response details with correlation ID tracking
/// </summary>
public class RequestResponseLoggingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<RequestResponseLoggingMiddleware> _logger;

    public RequestResponseLoggingMiddleware(
        RequestDelegate next,
        ILogger<RequestResponseLoggingMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Generate or retrieve correlation ID
        var correlationId = context.Request.Headers["X-Correlation-ID"].FirstOrDefault() 
            ?? Guid.NewGuid().ToString();
        
        // An incoming X-Correlation-ID is reused as is; otherwise a new GUID is generated. Adding
        // it to the response headers before the pipeline runs lets other middleware read it back
        // from Response.Headers.
        context.Response.Headers.Append("X-Correlation-ID", correlationId);

        // Every entry this logger writes inside the block carries CorrelationId and RequestId.
        using (_logger.BeginScope(new Dictionary<string, object>
        {
            ["CorrelationId"] = correlationId,
            ["RequestId"] = context.TraceIdentifier
        }))
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            // Log incoming request
            await LogRequest(context, correlationId);

            // Capture the original response body stream
            var originalBodyStream = context.Response.Body;
            using var responseBody = new MemoryStream();
            // Swapping in a MemoryStream holds the whole response in memory until the finally
            // block. This is what lets LogResponse use Body.Length and seek.
            context.Response.Body = responseBody;

            try
            {
                // Call the next middleware in the pipeline
                await _next(context);

                stopwatch.Stop();

                // Log outgoing response
                await LogResponse(context, correlationId, stopwatch.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                // On this path only the request line and elapsed time are logged; LogResponse is
                // not called.
                stopwatch.Stop();
                _logger.LogError(ex, 
                    "Unhandled exception during request. CorrelationId: {CorrelationId}, Method: {Method}, Path: {Path}, ElapsedMs: {ElapsedMs}",
                    correlationId, context.Request.Method, context.Request.Path, stopwatch.ElapsedMilliseconds);
                throw; // Re-throw to let exception handling middleware handle it
            }
            finally
            {
                // Copy the response body back to the original stream, and hand that stream back
                responseBody.Seek(0, SeekOrigin.Begin);
                // The buffer must be rewound first, because downstream writes leave the position
                // at the end and nothing would be copied otherwise. The copy also runs after an
                // exception, so any partial body already written still reaches the client.
                await responseBody.CopyToAsync(originalBodyStream);
                context.Response.Body = originalBodyStream;
            }
        }
    }

    /// <summary>
    /// Logs incoming HTTP request details
    /// </summary>
    private async Task LogRequest(HttpContext context, string correlationId)
    {
        var request = context.Request;
        
        // Read request body if present
        string requestBody = string.Empty;
        // ContentLength must be positive, so a request without a Content-Length header is logged
        // without its body.
        if (request.ContentLength > 0 && ShouldLogBody(request.ContentType))
        {
            // EnableBuffering makes the body re-readable, and the rewind to 0 below leaves it at
            // the start so later readers still see the full content.
            context.Request.EnableBuffering();
            using var reader = new StreamReader(context.Request.Body, Encoding.UTF8, leaveOpen: true);
            var body = await reader.ReadToEndAsync();
            requestBody = body;
            context.Request.Body.Position = 0;
            
            // Sanitize sensitive data (passwords, tokens)
            requestBody = SanitizeSensitiveData(requestBody);
        }

        _logger.LogInformation(
            "HTTP Request: {Method} {Scheme}://{Host}{Path}{QueryString} | " +
            "CorrelationId: {CorrelationId} | ContentType: {ContentType} | ContentLength: {ContentLength} | " +
            "UserAgent: {UserAgent} | RemoteIP: {RemoteIP}" +
            (string.IsNullOrEmpty(requestBody) ? "" : " | Body: {RequestBody}"),
            request.Method,
            request.Scheme,
            request.Host,
            request.Path,
            request.QueryString,
            correlationId,
            request.ContentType ?? "N/A",
            request.ContentLength ?? 0,
            request.Headers["User-Agent"].ToString() ?? "N/A",
            context.Connection.RemoteIpAddress?.ToString() ?? "N/A",
            requestBody);
    }

    /// <summary>
    /// Logs outgoing HTTP response details
    /// </summary>
    private async Task LogResponse(HttpContext context, string correlationId, long elapsedMs)
    {
        var response = context.Response;

        // Read response body if present
        string responseBody = string.Empty;
        // A response body is read only when something was written, the content type is text-like
        // and the request took under 5000 ms. That 5000 is milliseconds, unlike the 5000-character
        // cap below.
        if (response.Body.Length > 0 && ShouldLogBody(response.ContentType) && elapsedMs < 5000)
        {
            response.Body.Seek(0, SeekOrigin.Begin);
            using var reader = new StreamReader(response.Body, Encoding.UTF8, leaveOpen: true);
            var body = await reader.ReadToEndAsync();
            responseBody = body;
            response.Body.Seek(0, SeekOrigin.Begin);
            
            // Limit response body size in logs (truncate if too large)
            if (responseBody.Length > 5000)
            {
                // A 12,000-character body keeps its first 5000 characters plus the "...
                // (truncated)" marker.
                responseBody = responseBody.Substring(0, 5000) + "... (truncated)";
            }
            
            // Sanitize sensitive data
            responseBody = SanitizeSensitiveData(responseBody);
        }

        // Log level based on status code
        var logLevel = response.StatusCode switch
        {
            >= 500 => LogLevel.Error,
            >= 400 => LogLevel.Warning,
            _ => LogLevel.Information
        };

        // The log level follows the status code: 503 logs as Error, 404 as Warning, and 200 or 302
        // as Information.
        _logger.Log(
            logLevel,
            "HTTP Response: {StatusCode} | CorrelationId: {CorrelationId} | ContentType: {ContentType} | " +
            "ContentLength: {ContentLength} | ElapsedMs: {ElapsedMs}" +
            (string.IsNullOrEmpty(responseBody) ? "" : " | Body: {ResponseBody}"),
            response.StatusCode,
            correlationId,
            response.ContentType ?? "N/A",
            response.ContentLength ?? 0,
            elapsedMs,
            responseBody);
    }

    /// <summary>
    /// Determines if request/response body should be logged based on content type
    /// </summary>
    private bool ShouldLogBody(string contentType)
    {
        // A null or empty content type never has its body logged.
        if (string.IsNullOrEmpty(contentType))
            return false;

        var loggableContentTypes = new[]
        {
            "application/json",
            "application/xml",
            "text/plain",
            "text/xml"
        };

        // Matching uses Contains, ignoring case, so a header such as "application/json;
        // charset=utf-8" still qualifies.
        return loggableContentTypes.Any(ct => contentType.Contains(ct, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Sanitizes sensitive information from request/response bodies
    /// </summary>
    private string SanitizeSensitiveData(string content)
    {
        // Null or empty input is returned unchanged, without running any pattern.
        if (string.IsNullOrEmpty(content))
            return content;

        // List of sensitive field patterns to sanitize
        var sensitivePatterns = new[]
        {
            ("\"password\"\\s*:\\s*\"[^\"]*\"", "\"password\":\"***\""),
            ("\"Password\"\\s*:\\s*\"[^\"]*\"", "\"Password\":\"***\""),
            ("\"token\"\\s*:\\s*\"[^\"]*\"", "\"token\":\"***\""),
            ("\"Token\"\\s*:\\s*\"[^\"]*\"", "\"Token\":\"***\""),
            ("\"apiKey\"\\s*:\\s*\"[^\"]*\"", "\"apiKey\":\"***\""),
            ("\"ApiKey\"\\s*:\\s*\"[^\"]*\"", "\"ApiKey\":\"***\""),
            ("\"secret\"\\s*:\\s*\"[^\"]*\"", "\"secret\":\"***\""),
            ("\"Secret\"\\s*:\\s*\"[^\"]*\"", "\"Secret\":\"***\"")
        };

        // Each pattern matches a quoted key, a colon with optional whitespace, and a quoted string
        // value. With IgnoreCase the first pattern already catches "Password", so {"Password":
        // "abc"} becomes {"password":"***"}. Numeric or other unquoted values do not match.
        foreach (var (pattern, replacement) in sensitivePatterns)
        {
            content = System.Text.RegularExpressions.Regex.Replace(
                content, pattern, replacement, 
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        return content;
    }
}
