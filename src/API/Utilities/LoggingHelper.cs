using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace API.Utilities
{
	/// <summary>
	/// Helper class for structured logging with object serialization
	/// Makes it easy to log complete model data in JSON format for debugging and auditing
	/// </summary>
	public static class LoggingHelper
	{
		/// <summary>
		/// Serialization options for logging
		/// </summary>
		private static readonly JsonSerializerOptions JsonOptions = new()
		{
			WriteIndented = false, // Compact format for logs
			DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
			PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
			ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles,
			MaxDepth = 32
		};

		/// <summary>
		/// Serialize an object to JSON string for logging
		/// </summary>
		/// <typeparam name="T">Type of object to serialize</typeparam>
		/// <param name="obj">Object to serialize</param>
		/// <returns>JSON string representation</returns>
		public static string SerializeForLogging<T>(T obj)
		{
			// Null is written as the literal text "null", without calling the serializer.
			if (obj == null)
				return "null";

			// Any serialization failure becomes text, so logging an object never throws from here.
			// A graph deeper than MaxDepth 32 throws in the serializer and ends up in this catch.
			try
			{
				return JsonSerializer.Serialize(obj, JsonOptions);
			}
			catch (Exception ex)
			{
				return $"[Serialization Error: {ex.Message}]";
			}
		}

		/// <summary>
		/// Log information with complete object data as JSON
		/// </summary>
		/// <typeparam name="T">Type of object</typeparam>
		/// <param name="logger">Logger instance</param>
		/// <param name="message">Log message template</param>
		/// <param name="parameterName">Name of the parameter for clarity in logs</param>
		/// <param name="obj">Object to log</param>
		/// <example>
		/// _logger.LogInformationWithObject(
		///     "User registration completed",
		///     "RegisteredUser",
		///     registeredUser);
		/// </example>
		public static void LogInformationWithObject<T>(
			this ILogger logger,
			string message,
			string parameterName,
			T obj)
		{
			var serializedObject = SerializeForLogging(obj);
			// message and parameterName are pasted into the template, so any braces in them are
			// read as placeholders. The doubled braces leave {ObjectData} as the only placeholder
			// bound here, and it receives the JSON.
			logger.LogInformation($"{message} | {parameterName}: {{ObjectData}}", serializedObject);
		}

		/// <summary>
		/// Log error with exception and object data as JSON
		/// </summary>
		/// <typeparam name="T">Type of object</typeparam>
		/// <param name="logger">Logger instance</param>
		/// <param name="ex">Exception to log</param>
		/// <param name="message">Log message template</param>
		/// <param name="parameterName">Name of the parameter for clarity in logs</param>
		/// <param name="obj">Object to log</param>
		public static void LogErrorWithObject<T>(
			this ILogger logger,
			Exception ex,
			string message,
			string parameterName,
			T obj)
		{
			var serializedObject = SerializeForLogging(obj);
			logger.LogError(ex, $"{message} | {parameterName}: {{ObjectData}}", serializedObject);
		}

		/// <summary>
		/// Log warning with object data as JSON
		/// </summary>
		/// <typeparam name="T">Type of object</typeparam>
		/// <param name="logger">Logger instance</param>
		/// <param name="message">Log message template</param>
		/// <param name="parameterName">Name of the parameter for clarity in logs</param>
		/// <param name="obj">Object to log</param>
		public static void LogWarningWithObject<T>(
			this ILogger logger,
			string message,
			string parameterName,
			T obj)
		{
			var serializedObject = SerializeForLogging(obj);
			logger.LogWarning($"{message} | {parameterName}: {{ObjectData}}", serializedObject);
		}

		/// <summary>
		/// Log debug information with object data as JSON
		/// </summary>
		/// <typeparam name="T">Type of object</typeparam>
		/// <param name="logger">Logger instance</param>
		/// <param name="message">Log message template</param>
		/// <param name="parameterName">Name of the parameter for clarity in logs</param>
		/// <param name="obj">Object to log</param>
		public static void LogDebugWithObject<T>(
			this ILogger logger,
			string message,
			string parameterName,
			T obj)
		{
			var serializedObject = SerializeForLogging(obj);
			logger.LogDebug($"{message} | {parameterName}: {{ObjectData}}", serializedObject);
		}
	}
}
