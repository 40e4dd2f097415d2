/*
 * Measures each request's elapsed time and a managed-heap size difference around the rest of the
 * pipeline and logs them, whether the next delegate succeeds or throws. A request over the
 * configured threshold is logged as a Warning with memory in megabytes; any other request is
 * logged at Debug with memory in kilobytes. Every request also gets an Information entry inside a
 * scope that holds the full metric set.
 */
using System.Diagnostics;

namespace API.Middleware;

/// <summary>
/// Middleware for monitoring request performance metrics
/// Tracks execution time, memory usage, and identifies slow requests
/// </summary>
public class PerformanceMonitoringMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<PerformanceMonitoringMiddleware> _logger;
    private readonly long _slowRequestThresholdMs;

    public PerformanceMonitoringMiddleware(
        RequestDelegate next,
        ILogger<PerformanceMonitoringMiddleware> logger,
        IConfiguration configuration)
    {
        _next = next;
        _logger = logger;
        // The threshold is read once, at construction, from Performance:SlowRequestThresholdMs,
        // and defaults to 1000 ms when the key is absent.
        _slowRequestThresholdMs = configuration.GetValue<long>("Performance:SlowRequestThresholdMs", 1000);
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var stopwatch = Stopwatch.StartNew();
        // GC.GetTotalMemory(false) reports the whole managed heap without forcing a collection.
        // The later difference therefore includes allocations by concurrent requests and can be
        // negative if a collection ran in between.
        var startMemory = GC.GetTotalMemory(false);

        try
        {
            await _next(context);
        }
        finally
        {
            // Because this runs in finally, metrics are logged even when the next delegate throws.
            // In that case the status code is whatever the response held at that moment.
            stopwatch.Stop();
            var endMemory = GC.GetTotalMemory(false);
            var memoryUsed = endMemory - startMemory;

            // The correlation ID falls back to TraceIdentifier when no X-Correlation-ID header has
            // been set on the response.
            var correlationId = context.Response.Headers["X-Correlation-ID"].FirstOrDefault() 
                ?? context.TraceIdentifier;

            // Log request performance metrics
            var performanceData = new Dictionary<string, object>
            {
                ["CorrelationId"] = correlationId,
                ["Method"] = context.Request.Method,
                ["Path"] = context.Request.Path.ToString(),
                ["StatusCode"] = context.Response.StatusCode,
                ["ElapsedMs"] = stopwatch.ElapsedMilliseconds,
                ["MemoryUsedBytes"] = memoryUsed,
                ["User"] = context.User?.Identity?.Name ?? "Anonymous"
            };

            // Log as warning if request was slow
            if (stopwatch.ElapsedMilliseconds > _slowRequestThresholdMs)
            {
                // The comparison is strictly greater, so with the default 1000 ms a 1000 ms
                // request goes to Debug and a 1001 ms one is flagged. Memory is shown in MB here:
                // 3,145,728 bytes gives 3.
                _logger.LogWarning(
                    "SLOW REQUEST DETECTED | CorrelationId: {CorrelationId} | Method: {Method} | Path: {Path} | " +
                    "ElapsedMs: {ElapsedMs} | StatusCode: {StatusCode} | MemoryUsedMB: {MemoryUsedMB} | User: {User}",
                    correlationId,
                    context.Request.Method,
                    context.Request.Path,
                    stopwatch.ElapsedMilliseconds,
                    context.Response.StatusCode,
                    Math.Round(memoryUsed / 1024.0 / 1024.0, 2),
                    context.User?.Identity?.Name ?? "Anonymous");
            }
            else
            {
                // Memory is shown in KB here: 2,560 bytes gives 2.5.
                _logger.LogDebug(
                    "Request Performance | CorrelationId: {CorrelationId} | Method: {Method} | Path: {Path} | " +
                    "ElapsedMs: {ElapsedMs} | StatusCode: {StatusCode} | MemoryUsedKB: {MemoryUsedKB}",
                    correlationId,
                    context.Request.Method,
                    context.Request.Path,
                    stopwatch.ElapsedMilliseconds,
                    context.Response.StatusCode,
                    Math.Round(memoryUsed / 1024.0, 2));
            }

            // Add performance data to scope for structured logging
            using (_logger.BeginScope(performanceData))
            {
                // This entry is written for every request at Information, with the performance
                // dictionary attached as a scope for providers that record scope properties.
                _logger.LogInformation(
                    "Performance Metric Recorded | Endpoint: {Method} {Path} | Duration: {ElapsedMs}ms",
                    context.Request.Method,
                    context.Request.Path,
                    stopwatch.ElapsedMilliseconds);
            }
        }
    }
}
