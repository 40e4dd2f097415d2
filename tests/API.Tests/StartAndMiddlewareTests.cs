/*
 * Checks that the API host starts with its schema and demo data, and that every request passes
 * through middleware that stamps a correlation id, turns handler exceptions into a JSON error
 * body, logs requests and responses with secrets masked, and warns about slow requests. Most tests
 * call real endpoints through the factory's in-memory client, then inspect the database or the log
 * lines captured in factory.Logs. One test runs RequestResponseLoggingMiddleware directly against
 * a bare DefaultHttpContext.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using API.Middleware;
using API.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace API.Tests;

/// <summary>
/// Belonging to the "api" collection keeps these tests from running in parallel with other classes
/// in that collection.
/// </summary>
[Collection("api")]
public class StartAndMiddlewareTests(ApiFactory factory)
{
    [Fact]
    public async Task Start_CreatesTheSchemaAndPreloadsTheDemoData()
    {
        using var db = factory.NewContext();

        // SingleAsync fails if the default client row is missing or duplicated, so this also
        // proves seeding ran exactly once.
        var client = await db.ClientInformations.SingleAsync(c => c.Id == PreloadedData.DefaultClientId);
        Assert.True(client.IsActive);
        Assert.Equal(PreloadedData.DefaultJoiningCode, client.ClientInformationCode);
        // Sorting the role names makes the check independent of insert order, and it demands
        // exactly these three roles and no others.
        Assert.Equal(new[] { "Admin", "Instructor", "Student" }, await db.Roles.Select(r => r.Name).OrderBy(n => n).ToListAsync());
        // Only users with the "demo." prefix are counted, so accounts that other tests register do
        // not change the expected 10.
        Assert.Equal(10, await db.Users.CountAsync(u => u.UserName.StartsWith("demo.")));
        // Ordering by SequenceOrder means the seeded modules must match the generator's ids in the
        // same order, not just as a set.
        Assert.Equal(SampleDataGenerator.GetSampleModuleIds(), await db.Modules.OrderBy(m => m.SequenceOrder).Select(m => m.Id).ToListAsync());
        Assert.Equal(3, await db.Questions.CountAsync(q => q.TestId == PreloadedData.SampleTestId));
        Assert.True(await db.Answers.AnyAsync(a => a.IsCorrect));
        Assert.Equal(6, await db.Enrollments.CountAsync(e => e.CourseId == PreloadedData.DemoCourseId));

        // This endpoint answers an anonymous client with 200.
        var response = await factory.CreateClient().GetAsync("/api/StudentGroup/public");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    [Fact]
    public async Task EveryResponse_CarriesTheCorrelationId_GivenOrNew()
    {
        var client = factory.CreateClient();
        var anonymous = await client.GetAsync("/api/Course");
        // The request is refused with 401, yet the response still carries a generated id that
        // parses as a Guid.
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.True(Guid.TryParse(anonymous.Headers.GetValues("X-Correlation-ID").Single(), out _));

        var request = new HttpRequestMessage(HttpMethod.Get, "/api/whatsapp/ping");
        // An id supplied by the caller is echoed back unchanged instead of being replaced by a new
        // Guid.
        request.Headers.Add("X-Correlation-ID", "trace-42");
        var ping = await client.SendAsync(request);
        Assert.Equal("trace-42", ping.Headers.GetValues("X-Correlation-ID").Single());
    }

    [Fact]
    public async Task HandlerException_ReachesTheClientAsTheJsonErrorBody()
    {
        // A second row under the same id breaks the primary key when it is saved.
        var client = await factory.LoginAsync("demo.admin");
        var id = Guid.NewGuid();
        await client.PostAsJsonAsync("/api/AnalyticsCache", new { id, entityType = "Student", entityId = Guid.NewGuid() });
        // Both posts use the same id. The first one saves, and the second fails while being saved.
        var response = await client.PostAsJsonAsync("/api/AnalyticsCache", new { id, entityType = "Student", entityId = Guid.NewGuid() });

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(500, body.GetProperty("statusCode").GetInt32());
        // The id in the error body must equal the response header, so a failure can be matched to
        // its log lines.
        Assert.Equal(response.Headers.GetValues("X-Correlation-ID").Single(), body.GetProperty("correlationId").GetString());
    }

    [Fact]
    public async Task RequestLogging_HandsTheResponseStreamBack_WhenALaterStepThrows()
    {
        var context = new DefaultHttpContext();
        var original = new MemoryStream();
        context.Response.Body = original;
        // The next step throws at once, like a later middleware failing while the logger is
        // handling the response body.
        var middleware = new RequestResponseLoggingMiddleware(_ => throw new InvalidOperationException("boom"),
            NullLogger<RequestResponseLoggingMiddleware>.Instance);

        await Assert.ThrowsAsync<InvalidOperationException>(() => middleware.InvokeAsync(context));

        // Assert.Same proves that the original stream object is back in place after the exception,
        // so the write below reaches it.
        Assert.Same(original, context.Response.Body);
        await context.Response.WriteAsync("error body");   // as an outer error handler writes its response
    }

    [Fact]
    public async Task RequestAndResponseLogs_MaskPasswordsAndTokens()
    {
        await factory.CreateClient().PostAsJsonAsync("/api/auth/login", new { username = "demo.student5", password = "Secret-123" });

        var requestLog = factory.Logs.Where(l => l.Contains("HTTP Request: POST") && l.Contains("/api/auth/login")).ToList();
        // The match ignores case, so the casing of the JSON property name does not matter, only
        // that its value is masked.
        Assert.Contains(requestLog, l => l.Contains("\"password\":\"***\"", StringComparison.OrdinalIgnoreCase));
        // The raw password must appear in no captured line at all, not just in the request line.
        Assert.DoesNotContain(factory.Logs, l => l.Contains("Secret-123"));

        // A second login yields the issued token, so the test can check that its exact value never
        // reached the log.
        var token = (await factory.LoginAsync("demo.student5")).DefaultRequestHeaders.Authorization!.Parameter!;
        Assert.Contains(factory.Logs, l => l.Contains("HTTP Response: 200") && l.Contains("\"token\":\"***\"", StringComparison.OrdinalIgnoreCase));
        Assert.DoesNotContain(factory.Logs, l => l.Contains(token));
    }

    [Fact]
    public async Task RequestsOverTheThreshold_AreLoggedAsSlow()
    {
        // With a threshold of -1, any elapsed time is over the limit, so even a quick ping is
        // reported as slow.
        var host = factory.WithWebHostBuilder(builder => builder.UseSetting("Performance:SlowRequestThresholdMs", "-1"));

        await host.CreateClient().GetAsync("/api/whatsapp/ping");

        // The derived host writes to the same factory.Logs list, which is why the warning is
        // looked up there.
        Assert.Contains(factory.Logs, l => l.StartsWith("Warning: SLOW REQUEST DETECTED") && l.Contains("/api/whatsapp/ping"));
    }
}
