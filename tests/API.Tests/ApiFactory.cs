using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DataLayer;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace API.Tests;

/// <summary>
/// The real Program on a database of its own, created anew with the preloaded demo data.
/// </summary>
public class ApiFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// A database used only by these tests, so the app's DefaultConnection database is never
    /// touched.
    /// </summary>
    public const string ConnectionString =
        "Host=localhost;Port=5432;Database=online_education_tests;Username=postgres;Password=postgres";

    /// <summary>
    /// Shared by every test in the collection, so assertions should look for their own entries
    /// rather than count lines.
    /// </summary>
    public ConcurrentQueue<string> Logs { get; } = new();

    public ApiFactory()
    {
        using var context = new OnlineEducationContext(
            new DbContextOptionsBuilder<OnlineEducationContext>().UseNpgsql(ConnectionString).Options);
        // Dropped once per fixture, before the host starts, so every run begins from the preloaded
        // data. All tests in the collection then share that one database.
        context.Database.EnsureDeleted();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Points the real Program at the test database instead of its configured one.
        builder.UseSetting("ConnectionStrings:DefaultConnection", ConnectionString);
        builder.ConfigureServices(services =>
            services.AddLogging(logging => logging.AddProvider(new CapturingLoggerProvider(Logs))));
    }

    /// <summary>
    /// Each call gets its own scope, so the context sees what is in the database rather than
    /// another context's tracked entities.
    /// </summary>
    public OnlineEducationContext NewContext() =>
        Services.CreateScope().ServiceProvider.GetRequiredService<OnlineEducationContext>();

    /// <summary>
    /// Throws if the login fails. The returned client carries the bearer token on every later
    /// request.
    /// </summary>
    public async Task<HttpClient> LoginAsync(string userName)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("/api/auth/login", new { username = userName, password = "<demo-password>" });
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", body.GetProperty("token").GetString());
        return client;
    }

    private sealed class CapturingLoggerProvider(ConcurrentQueue<string> logs) : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName) => new CapturingLogger(logs);
        public void Dispose() { }
    }

    private sealed class CapturingLogger(ConcurrentQueue<string> logs) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Debug and Trace are dropped; Information and above are captured.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            logs.Enqueue($"{logLevel}: {formatter(state, exception)}");
    }
}

/// <summary>
/// Classes in this collection share one ApiFactory and run one after another, never in parallel.
/// </summary>
[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiFactory>;

public static class HttpJson
{
    public static async Task<JsonElement> Json(this HttpResponseMessage response) =>
        await response.Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// Uses ToString, so GUIDs and numbers come back as text. A missing property throws.
    /// </summary>
    public static string Str(this JsonElement element, string name) => element.GetProperty(name).ToString();
}
