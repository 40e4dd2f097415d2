/*
 * Wraps ILogger in domain-specific extension methods that write fixed message templates under
 * fixed event IDs and levels, grouped into request, database, auth, validation and
 * external-service categories. Most public methods forward to a static delegate built once by
 * LoggerMessage.Define. The template is therefore parsed a single time, and a call whose level is
 * disabled does little work. Three further helpers add structure: LogWithContext wraps one entry
 * in a scope holding caller details, LogObject flattens an object's properties into a scope, and
 * LogTimedOperation returns a disposable that logs a start entry when created and the elapsed time
 * when disposed. The private EventIds class supplies every numeric ID, and each ID is also named
 * after its constant.
 */
using System.Runtime.CompilerServices;

namespace API.Extensions;

/// <summary>
/// Extension methods for ILogger to provide domain-specific logging capabilities
/// </summary>
public static class LoggerExtensions
{
    // Event ID ranges by category:
    // 1000-1999: Request/Response logging
    // 2000-2999: Database operations
    // 3000-3999: Authentication/Authorization
    // 4000-4999: Business logic/Validation
    // 5000-5999: External services

    #region Request/Response Logging

    private static readonly Action<ILogger, string, string, string, Exception?> _requestStarted =
        LoggerMessage.Define<string, string, string>(
            LogLevel.Information,
            new EventId(EventIds.RequestStarted, nameof(EventIds.RequestStarted)),
            "Request started: {Method} {Path} | User: {User}");

    /// <summary>
    /// Define's type arguments map to the template placeholders by position, here Method, Path,
    /// StatusCode and DurationMs. A call with ("GET", "/items", 200, 35) therefore renders "Request
    /// completed: GET /items | Status: 200 | Duration: 35ms".
    /// </summary>
    private static readonly Action<ILogger, string, string, int, long, Exception?> _requestCompleted =
        LoggerMessage.Define<string, string, int, long>(
            LogLevel.Information,
            new EventId(EventIds.RequestCompleted, nameof(EventIds.RequestCompleted)),
            "Request completed: {Method} {Path} | Status: {StatusCode} | Duration: {DurationMs}ms");

    /// <summary>
    /// Logs request start with user information
    /// </summary>
    public static void LogRequestStarted(this ILogger logger, string method, string path, string user = "Anonymous")
    {
        // Passing null as the final argument writes the entry with no exception attached. The
        // "Anonymous" default applies only when the caller omits the user argument, not when it
        // passes null explicitly.
        _requestStarted(logger, method, path, user, null);
    }

    /// <summary>
    /// Logs request completion with performance metrics
    /// </summary>
    public static void LogRequestCompleted(this ILogger logger, string method, string path, int statusCode, long durationMs)
    {
        // The duration is taken as given and printed with an "ms" suffix, so callers must pass
        // milliseconds for the output to read correctly.
        _requestCompleted(logger, method, path, statusCode, durationMs, null);
    }

    #endregion

    #region Database Operations

    /// <summary>
    /// Database queries log at Debug, so they appear only where the configured minimum level for
    /// this logger's category lets Debug through.
    /// </summary>
    private static readonly Action<ILogger, string, string, Exception?> _databaseQuery =
        LoggerMessage.Define<string, string>(
            LogLevel.Debug,
            new EventId(EventIds.DatabaseQuery, nameof(EventIds.DatabaseQuery)),
            "Database query: {Operation} | Entity: {EntityType}");

    /// <summary>
    /// Database errors log at Error, two levels above the Debug query entries, so they still appear
    /// when query tracing is filtered out.
    /// </summary>
    private static readonly Action<ILogger, string, string, string, Exception?> _databaseError =
        LoggerMessage.Define<string, string, string>(
            LogLevel.Error,
            new EventId(EventIds.DatabaseError, nameof(EventIds.DatabaseError)),
            "Database error: {Operation} | Entity: {EntityType} | Error: {ErrorMessage}");

    /// <summary>
    /// Logs database operations for auditing and debugging
    /// </summary>
    public static void LogDatabaseQuery(this ILogger logger, string operation, string entityType)
    {
        _databaseQuery(logger, operation, entityType, null);
    }

    /// <summary>
    /// Logs database errors with context
    /// </summary>
    public static void LogDatabaseError(this ILogger logger, string operation, string entityType, string errorMessage, Exception? exception = null)
    {
        // Unlike most methods here, the error variants forward the optional exception. Its type
        // and stack trace are then attached to the entry alongside the plain errorMessage text.
        _databaseError(logger, operation, entityType, errorMessage, exception);
    }

    #endregion

    #region Authentication/Authorization

    /// <summary>
    /// Successful authentication logs at Information, while the two failure delegates below log at
    /// Warning. A minimum level of Warning therefore keeps failed attempts and drops successful
    /// ones.
    /// </summary>
    private static readonly Action<ILogger, string, string, Exception?> _authenticationSuccess =
        LoggerMessage.Define<string, string>(
            LogLevel.Information,
            new EventId(EventIds.AuthenticationSuccess, nameof(EventIds.AuthenticationSuccess)),
            "Authentication successful | User: {Username} | Method: {AuthMethod}");

    private static readonly Action<ILogger, string, string, Exception?> _authenticationFailed =
        LoggerMessage.Define<string, string>(
            LogLevel.Warning,
            new EventId(EventIds.AuthenticationFailed, nameof(EventIds.AuthenticationFailed)),
            "Authentication failed | Username: {Username} | Reason: {Reason}");

    private static readonly Action<ILogger, string, string, string, Exception?> _authorizationFailed =
        LoggerMessage.Define<string, string, string>(
            LogLevel.Warning,
            new EventId(EventIds.AuthorizationFailed, nameof(EventIds.AuthorizationFailed)),
            "Authorization failed | User: {User} | Resource: {Resource} | RequiredRole: {RequiredRole}");

    /// <summary>
    /// Logs successful authentication
    /// </summary>
    public static void LogAuthenticationSuccess(this ILogger logger, string username, string authMethod = "JWT")
    {
        // "JWT" is used only when the caller leaves authMethod out.
        _authenticationSuccess(logger, username, authMethod, null);
    }

    /// <summary>
    /// Logs failed authentication attempts
    /// </summary>
    public static void LogAuthenticationFailed(this ILogger logger, string username, string reason)
    {
        _authenticationFailed(logger, username, reason, null);
    }

    /// <summary>
    /// Logs authorization failures
    /// </summary>
    public static void LogAuthorizationFailed(this ILogger logger, string user, string resource, string requiredRole)
    {
        // The three strings fill User, Resource and RequiredRole in that order, so swapping
        // resource and requiredRole at a call site silently mislabels the entry.
        _authorizationFailed(logger, user, resource, requiredRole, null);
    }

    #endregion

    #region Business Logic/Validation

    /// <summary>
    /// Validation and rule-violation entries take only strings and always pass a null exception, so
    /// no stack trace is ever attached to them.
    /// </summary>
    private static readonly Action<ILogger, string, string, Exception?> _validationError =
        LoggerMessage.Define<string, string>(
            LogLevel.Warning,
            new EventId(EventIds.ValidationError, nameof(EventIds.ValidationError)),
            "Validation error | Field: {Field} | Error: {Error}");

    private static readonly Action<ILogger, string, string, Exception?> _businessRuleViolation =
        LoggerMessage.Define<string, string>(
            LogLevel.Warning,
            new EventId(EventIds.BusinessRuleViolation, nameof(EventIds.BusinessRuleViolation)),
            "Business rule violation | Rule: {Rule} | Details: {Details}");

    /// <summary>
    /// Logs validation errors
    /// </summary>
    public static void LogValidationError(this ILogger logger, string field, string error)
    {
        _validationError(logger, field, error, null);
    }

    /// <summary>
    /// Logs business rule violations
    /// </summary>
    public static void LogBusinessRuleViolation(this ILogger logger, string rule, string details)
    {
        _businessRuleViolation(logger, rule, details, null);
    }

    #endregion

    #region External Services

    /// <summary>
    /// External calls log at Information, the same level as request start and completion entries.
    /// </summary>
    private static readonly Action<ILogger, string, string, Exception?> _externalServiceCall =
        LoggerMessage.Define<string, string>(
            LogLevel.Information,
            new EventId(EventIds.ExternalServiceCall, nameof(EventIds.ExternalServiceCall)),
            "External service call | Service: {ServiceName} | Operation: {Operation}");

    private static readonly Action<ILogger, string, string, string, Exception?> _externalServiceError =
        LoggerMessage.Define<string, string, string>(
            LogLevel.Error,
            new EventId(EventIds.ExternalServiceError, nameof(EventIds.ExternalServiceError)),
            "External service error | Service: {ServiceName} | Operation: {Operation} | Error: {ErrorMessage}");

    /// <summary>
    /// Logs calls to external services (APIs, third-party services)
    /// </summary>
    public static void LogExternalServiceCall(this ILogger logger, string serviceName, string operation)
    {
        _externalServiceCall(logger, serviceName, operation, null);
    }

    /// <summary>
    /// Logs errors from external services
    /// </summary>
    public static void LogExternalServiceError(this ILogger logger, string serviceName, string operation, string errorMessage, Exception? exception = null)
    {
        // As with database errors, the optional exception is forwarded so the underlying failure's
        // stack trace is kept with the entry.
        _externalServiceError(logger, serviceName, operation, errorMessage, exception);
    }

    #endregion

    #region Structured Context Logging

    /// <summary>
    /// Logs with automatic context capturing (caller info, timestamp)
    /// </summary>
    public static void LogWithContext(
        this ILogger logger,
        LogLevel logLevel,
        string message,
        Dictionary<string, object>? context = null,
        Exception? exception = null,
        [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? filePath = null,
        [CallerLineNumber] int lineNumber = 0)
    {
        var fileName = filePath != null ? Path.GetFileName(filePath) : "Unknown";

        var enrichedContext = new Dictionary<string, object>
        {
            ["Caller"] = $"{fileName}:{memberName}:{lineNumber}"
        };

        if (context != null)
        {
            foreach (var kvp in context)
            {
                // Indexer assignment is used instead of Add, so a caller-supplied key replaces an
                // existing one, including "Caller" itself, and a repeated key never throws.
                enrichedContext[kvp.Key] = kvp.Value;
            }
        }

        // The scope lives only for this single entry, so the enriched properties are not attached
        // to later log calls made after this method returns.
        using (logger.BeginScope(enrichedContext))
        {
            logger.Log(logLevel, exception, message);
        }
    }

    /// <summary>
    /// Logs an object's properties for debugging (use sparingly in production)
    /// </summary>
    public static void LogObject<T>(this ILogger logger, string message, T obj, LogLevel logLevel = LogLevel.Debug)
    {
        // Reflection reads the public properties of the compile-time type T, not the runtime type,
        // so a derived object passed as its base type logs only the base properties. Each value
        // becomes its ToString text, and a null value becomes "null".
        var properties = typeof(T).GetProperties()
            .ToDictionary(p => p.Name, p => p.GetValue(obj)?.ToString() ?? "null");

        // The same dictionary is both opened as a scope and passed as the Properties template
        // argument. Providers that record scopes therefore see the values in both places.
        using (logger.BeginScope(properties))
        {
            logger.Log(logLevel, "{Message} | Type: {Type} | Properties: {@Properties}",
                message, typeof(T).Name, properties);
        }
    }

    /// <summary>
    /// Logs execution time of a block
    /// </summary>
    public static IDisposable LogTimedOperation(this ILogger logger, string operationName, Dictionary<string, object>? context = null)
    {
        // The elapsed time is logged only when the returned object is disposed, so callers wrap
        // the timed block in a using statement.
        return new TimedOperation(logger, operationName, context);
    }

    private class TimedOperation : IDisposable
    {
        private readonly ILogger _logger;
        private readonly string _operationName;
        private readonly System.Diagnostics.Stopwatch _stopwatch;
        private readonly IDisposable? _scope;

        public TimedOperation(ILogger logger, string operationName, Dictionary<string, object>? context)
        {
            _logger = logger;
            _operationName = operationName;
            // The stopwatch starts before the scope is opened and the start entry is written, so
            // their cost is included in the reported duration.
            _stopwatch = System.Diagnostics.Stopwatch.StartNew();
            
            if (context != null)
            {
                // The scope is opened here and closed in Dispose. Entries logged while the
                // operation runs, including the completion line, carry the context; when context
                // is null, no scope is opened and _scope stays null.
                _scope = _logger.BeginScope(context);
            }
            
            _logger.LogDebug("Operation started: {OperationName}", operationName);
        }

        public void Dispose()
        {
            _stopwatch.Stop();
            // The completion entry is written before the scope is disposed so that it still
            // carries the context. Reversing these two steps would log the duration without it.
            _logger.LogInformation("Operation completed: {OperationName} | Duration: {DurationMs}ms", 
                _operationName, _stopwatch.ElapsedMilliseconds);
            _scope?.Dispose();
        }
    }

    #endregion

    /// <summary>
    /// Event ID ranges for organized logging
    /// </summary>
    private static class EventIds
    {
        // Request/Response (1000-1999)
        public const int RequestStarted = 1000;
        /// <summary>
        /// Each constant's name is reused as the EventId name through nameof, so an entry shows,
        /// for example, ID 1001 together with the name RequestCompleted.
        /// </summary>
        public const int RequestCompleted = 1001;
        public const int RequestFailed = 1002;

        // Database (2000-2999)
        public const int DatabaseQuery = 2000;
        public const int DatabaseError = 2001;

        // Authentication/Authorization (3000-3999)
        public const int AuthenticationSuccess = 3000;
        public const int AuthenticationFailed = 3001;
        public const int AuthorizationFailed = 3002;

        // Business Logic/Validation (4000-4999)
        public const int ValidationError = 4000;
        public const int BusinessRuleViolation = 4001;

        // External Services (5000-5999)
        public const int ExternalServiceCall = 5000;
        public const int ExternalServiceError = 5001;
    }
}
