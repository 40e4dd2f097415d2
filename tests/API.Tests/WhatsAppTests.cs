/*
 * Drives the WhatsApp integration end to end. Form posts to the webhook stand in for inbound
 * messages, their TwiML replies are parsed for the Message text, and outbound calls to the
 * messaging and LLM services are captured by the shared fake. The tests cover step-by-step
 * registration for unknown numbers, keyword shortcuts answered from the database, free text sent
 * to OpenAI or Claude with the sender's own data, one-time login links redeemed at
 * /api/auth/token-login, the authenticated send endpoint, and the login notification. Tests that
 * add rows or set Fake.Down undo the change afterwards, because later tests read the same data and
 * the same fake.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Xml.Linq;
using API.Services;
using Microsoft.EntityFrameworkCore;
using Models;

namespace API.Tests;

/// <summary>The Twilio webhook, its registration and assistant, login links and outbound messages.</summary>
[Collection("api")]
public class WhatsAppTests(ApiFactory factory)
{
    /// <summary>
    /// These are the numbers of the seeded demo student and instructor. The webhook recognizes
    /// them, so no registration starts for them.
    /// </summary>
    private const string Student1Phone = "+15550000003";
    private const string Instructor1Phone = "+15550000002";
    /// <summary>
    /// The fake is static, so its request list, LastSid and Down flag carry over from one test to
    /// the next.
    /// </summary>
    private static FakeExternalServices Fake => WhatsAppHosts.Fake;

    /// <summary>
    /// Posts From with the "whatsapp:" prefix and Body as form fields, requires a 200, and returns
    /// the text of the root's first Message element. A reply without a Message element throws here,
    /// which is why the disabled-replies test parses the XML itself.
    /// </summary>
    private static async Task<string> MessageAsync(HttpClient client, string phone, string body)
    {
        var response = await client.PostAsync("/api/whatsapp/webhook",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["From"] = $"whatsapp:{phone}", ["Body"] = body }));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return XDocument.Parse(await response.Content.ReadAsStringAsync()).Root!.Element("Message")!.Value;
    }

    /// <summary>
    /// Takes the text after the first login link, then cuts it at a newline, ')' or space. For
    /// example, "…token=abc9)\n" gives "abc9". A reply without a link throws an index error.
    /// </summary>
    private static string FirstToken(string reply) =>
        reply.Split("https://app.test/token-login?token=")[1].Split(new[] { '\n', ')', ' ' })[0];

    /// <summary>
    /// Last throws if no request to that host has been captured yet.
    /// </summary>
    private static (HttpRequestMessage Request, string Body) LastRequestTo(string host) =>
        Fake.Requests.Last(r => r.Request.RequestUri!.Host == host);

    [Fact]
    public async Task TokenLogin_RedeemsAWhatsAppLinkOnce()
    {
        // The WhatsAppHost client sends real replies, unlike plain factory.CreateClient, whose
        // webhook answers with empty TwiML.
        var client = factory.WhatsAppHost().CreateClient();
        var token = FirstToken(await MessageAsync(client, Student1Phone, "courses"));

        var first = await client.PostAsJsonAsync("/api/auth/token-login", new { token });
        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        var body = await first.Json();
        // The link opens the demo course for demo user 3. The returned token has the three
        // dot-separated parts of a JWT.
        Assert.Equal($"/courses/{PreloadedData.DemoCourseId}", body.Str("targetPath"));
        Assert.Equal(PreloadedData.DemoUserId(3).ToString(), body.Str("userId"));
        Assert.Equal(3, body.Str("token").Split('.').Length);

        // Redeeming the same token a second time gets 401, so each link works only once.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/token-login", new { token })).StatusCode);
    }

    [Fact]
    public async Task TokenLogin_RefusesUnknownAndExpiredTokens()
    {
        using (var db = factory.NewContext())
        {
            // The row is written straight to the database with an expiry one minute in the past,
            // so expiry is the only reason it can fail.
            db.PreAuthTokens.Add(new PreAuthToken { Token = "expired-token", UserId = PreloadedData.DemoUserId(3), TargetPath = "/courses", ExpiresAt = DateTime.UtcNow.AddMinutes(-1) });
            await db.SaveChangesAsync();
        }
        var client = factory.CreateClient();

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/token-login", new { token = "expired-token" })).StatusCode);
        // An unknown token gets the same 401 as an expired one, so the response does not reveal
        // which case applied.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/token-login", new { token = "no-such-token" })).StatusCode);
    }

    [Fact]
    public async Task Ping_SaysWhichTwilioSettingsAreSet_NeverTheirValues()
    {
        var body = await (await factory.WhatsAppHost().CreateClient().GetAsync("/api/whatsapp/ping")).Content.ReadAsStringAsync();

        var twilio = JsonDocument.Parse(body).RootElement.GetProperty("twilio");
        // Ping reports only that each setting is present. The asserts below require that the
        // configured values themselves appear nowhere in the body.
        Assert.Equal("✔ set", twilio.Str("accountSid"));
        Assert.Equal("✔ set", twilio.Str("authToken"));
        Assert.DoesNotContain("ACtest123", body);
        Assert.DoesNotContain("twilio-secret", body);
    }

    [Fact]
    public async Task Registration_FromAnUnknownNumber_CreatesTheStudentAndProfile()
    {
        var client = factory.WhatsAppHost().CreateClient();
        const string phone = "+15557770001";
        var admin = await factory.LoginAsync("demo.admin");
        // The admin creates a new client whose joining code finishes the registration below, and
        // its id is checked on the created user.
        var acme = await (await admin.PostAsJsonAsync("/api/ClientInformation", new { name = "Acme", clientInformationCode = "acme2026" })).Json();

        // Each reply asks for the next field in turn: full name, email, occupation, joining code.
        // The matching code then completes the signup.
        Assert.Contains("Full Name", await MessageAsync(client, phone, "hello"));
        Assert.Contains("Email", await MessageAsync(client, phone, "Thandi Mokoena"));
        Assert.Contains("Occupation", await MessageAsync(client, phone, "thandi@example.com"));
        Assert.Contains("Joining Code", await MessageAsync(client, phone, "Nurse"));
        Assert.Contains("Welcome, Thandi", await MessageAsync(client, phone, "acme2026"));

        using var db = factory.NewContext();
        var user = await db.Users.SingleAsync(u => u.PhoneNumber == phone);
        // The username is built from the full name, lowercased and joined with a dot, as this case
        // shows.
        Assert.Equal("thandi.mokoena", user.UserName);
        // The id from the JSON response is read as a string, so the Guid is compared as text.
        Assert.Equal(acme.Str("id"), user.ClientInformationId.ToString());
        Assert.Equal("Student", (await db.Roles.SingleAsync(r => r.Id == user.RoleId)).Name);
        Assert.Equal("Nurse", (await db.UserProfiles.SingleAsync(p => p.UserId == user.Id)).Occupation);

        // Once registered, the same number gets the personal greeting instead of the first
        // registration prompt.
        Assert.Contains("Thandi Mokoena! 👋", await MessageAsync(client, phone, "hi"));
        // No password was set over WhatsApp: a password login is refused, not an error.
        var login = await client.PostAsJsonAsync("/api/auth/login", new { username = "thandi.mokoena", password = user.PasswordHash });
        // Even sending the stored PasswordHash value itself as the password gets a 401.
        Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);
    }

    [Fact]
    public async Task Registration_AJoiningCodeSentTwiceAtOnce_CreatesOneAccount()
    {
        var client = factory.WhatsAppHost().CreateClient();
        const string phone = "+15557770003";
        // These first four steps leave the conversation waiting for the joining code.
        foreach (var body in new[] { "hi", "Dora Dlamini", "dora@example.com", "Pilot" })
            await MessageAsync(client, phone, body);

        // The two identical joining-code messages are sent concurrently, and the count below
        // requires that exactly one user exists for the number.
        await Task.WhenAll(MessageAsync(client, phone, PreloadedData.DefaultJoiningCode), MessageAsync(client, phone, PreloadedData.DefaultJoiningCode));

        using var db = factory.NewContext();
        Assert.Equal(1, await db.Users.CountAsync(u => u.PhoneNumber == phone));
    }

    [Fact]
    public async Task Webhook_WithRepliesDisabled_AnswersAnEmptyTwimlResponse()
    {
        // The default host has replies disabled. The webhook still answers 200, but with an empty
        // Response element.
        var response = await factory.CreateClient().PostAsync("/api/whatsapp/webhook",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["From"] = $"whatsapp:{Student1Phone}", ["Body"] = "hi" }));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Empty(XDocument.Parse(await response.Content.ReadAsStringAsync()).Root!.Elements());
    }

    [Fact]
    public async Task Registration_ReAsksOnABadNameEmailOrJoiningCode()
    {
        var client = factory.WhatsAppHost().CreateClient();
        const string phone = "+15557770002";

        await MessageAsync(client, phone, "hi");
        // A single-word name is refused, and the full-name prompt is sent again.
        Assert.Contains("Please enter your *Full Name*", await MessageAsync(client, phone, "Cher"));
        await MessageAsync(client, phone, "Cher Sarkisian");
        // An address without "@" is refused with a prompt to try again.
        Assert.Contains("doesn't look like a valid email", await MessageAsync(client, phone, "cher-at-example"));
        await MessageAsync(client, phone, "cher@example.com");
        await MessageAsync(client, phone, "Singer");
        Assert.Contains("Invalid or inactive joining code", await MessageAsync(client, phone, "NOPE"));
        // After the bad code, the conversation is still at the joining-code step, so a valid code
        // completes it.
        Assert.Contains("Welcome, Cher", await MessageAsync(client, phone, PreloadedData.DefaultJoiningCode));
    }

    [Fact]
    public async Task KnownStudent_GetsTheWelcomeAndEachShortcutFromTheDatabase_WithLoginLinks()
    {
        var client = factory.WhatsAppHost().CreateClient();
        var api = await factory.LoginAsync("demo.instructor1");
        // A completed, passed attempt at 78% for demo user 3 gives the "results" shortcut a score
        // to show.
        await api.PostAsJsonAsync("/api/TestAttempt", new { testId = PreloadedData.SampleTestId, studentId = PreloadedData.DemoUserId(3), attemptNumber = 1, status = "Completed", score = 18, scorePercent = 78, isPassed = true });
        // OpenAI calls are counted before the shortcuts so the check below can prove none of them
        // reached the LLM.
        var llmCalls = Fake.Requests.Count(r => r.Request.RequestUri!.Host == "openai.test");

        Assert.Contains("Sam Student! 👋", await MessageAsync(client, Student1Phone, "Hello"));
        Assert.Contains("Introduction to Programming", await MessageAsync(client, Student1Phone, "my courses"));
        Assert.Contains("Sample Midterm Exam", await MessageAsync(client, Student1Phone, "tests"));
        Assert.Contains("Score: 78.0% | ✅ Passed", await MessageAsync(client, Student1Phone, "results"));
        // Even this free-form question is answered by the results shortcut rather than the LLM.
        Assert.Contains("Your Test Results", await MessageAsync(client, Student1Phone, "Which test did I fail?"));
        Assert.Contains("Module 5: Object-Oriented Programming", await MessageAsync(client, Student1Phone, "modules"));
        var materials = await MessageAsync(client, Student1Phone, "materials");
        Assert.Contains("Loops Explained [Video]", materials);

        // An unchanged count means every reply above came from the database.
        Assert.Equal(llmCalls, Fake.Requests.Count(r => r.Request.RequestUri!.Host == "openai.test"));
        using var db = factory.NewContext();
        // The token in the materials link is stored for demo user 3 and has not yet expired.
        var token = await db.PreAuthTokens.SingleAsync(t => t.Token == FirstToken(materials));
        Assert.Equal(PreloadedData.DemoUserId(3), token.UserId);
        Assert.True(token.ExpiresAt > DateTime.UtcNow);
    }

    [Fact]
    public async Task FreeQuestion_FromAStudent_GoesToOpenAIWithTheStudentsOwnData()
    {
        var reply = await MessageAsync(factory.WhatsAppHost().CreateClient(), Student1Phone, "What should I learn next?");

        // The fake's reply starts with the provider name and echoes the prompt it received, so
        // these asserts read the student context that the service built.
        Assert.StartsWith("openai: ", reply);
        Assert.Contains("[STUDENT DATA]\nStudent: Sam Student", reply);
        Assert.Contains("Introduction to Programming — Progress: 30%", reply);
        Assert.Contains("Question: What should I learn next?", reply);
        // OpenAI is called with the configured key as a Bearer header.
        Assert.Equal("Bearer openai-key", LastRequestTo("openai.test").Request.Headers.Authorization!.ToString());
    }

    [Fact]
    public async Task AnyTextFromAnInstructor_GoesToClaude_WhenItIsTheProvider_WithTheirCoursesStudents()
    {
        using var db = factory.NewContext();
        // An attempt at a test outside the instructor's course.
        db.TestAttempts.Add(new TestAttempt { TestId = Guid.NewGuid(), StudentId = PreloadedData.DemoUserId(9), Status = "Completed", AttemptDate = DateTime.UtcNow, Score = 1, ScorePercent = 13 });
        // And one at a test of the course in a module that the context does not list.
        var module = new Module { Id = Guid.NewGuid(), CourseId = PreloadedData.DemoCourseId, Title = "Retired module", SequenceOrder = 9, IsActive = false };
        // The test sits in the inactive module, and the attempt at it belongs to demo user 10.
        var test = new Test { Id = Guid.NewGuid(), ModuleId = module.Id, Title = "Retired quiz" };
        var attempt = new TestAttempt { TestId = test.Id, StudentId = PreloadedData.DemoUserId(10), Status = "Completed", AttemptDate = DateTime.UtcNow, Score = 8, ScorePercent = 80, IsPassed = true };
        db.AddRange(module, test, attempt);
        await db.SaveChangesAsync();

        // Passing "Claude" selects that provider. Even a shortcut word like "courses" from an
        // instructor goes to the LLM.
        var reply = await MessageAsync(factory.WhatsAppHost("Claude").CreateClient(), Instructor1Phone, "courses");

        Assert.StartsWith("claude: ", reply);
        Assert.Contains("[INSTRUCTOR DATA]\nInstructor: Irene Instructor", reply);
        Assert.Contains("Introduction to Programming (", reply);
        Assert.Contains("- Sam Student: Progress 30%", reply);
        // A regex is used because this student's progress is not fixed, but the missing attempts
        // must be stated.
        Assert.Matches(@"- Stan Student: Progress \d+%, No test attempts", reply);
        Assert.Contains("- Suki Student: Progress 100%, Last test: 80% (Passed)", reply);
        // Claude is called with the key in the x-api-key header rather than as a Bearer token.
        Assert.Equal("claude-key", LastRequestTo("claude.test").Request.Headers.GetValues("x-api-key").Single());

        // The demo course keeps its own modules and attempts for the other tests.
        db.RemoveRange(module, test, attempt);
        // The added rows are removed so that later tests see only the seeded modules and attempts.
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task AnUnreachableLlm_AnswersWithTheApology()
    {
        // Fake.Down is static, and the finally block resets it so later tests get a working fake
        // even if the assert fails.
        Fake.Down = true;
        try
        {
            var reply = await MessageAsync(factory.WhatsAppHost().CreateClient(), Student1Phone, "Explain polymorphism");
            Assert.Equal("🤖 Sorry, the AI assistant is unavailable right now. Please try again later.", reply);
        }
        finally
        {
            Fake.Down = false;
        }
    }

    [Fact]
    public async Task Send_PostsThroughTwilio_AndReturnsItsSid_EmptyFieldsAre400_AnonymousIs401()
    {
        var client = factory.WhatsAppHost().CreateClient();
        // The anonymous attempt is refused before the admin's bearer header is copied onto the
        // same client.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/whatsapp/send", new { to = "whatsapp:+15550000003", body = "Hi" })).StatusCode);
        client.DefaultRequestHeaders.Authorization = (await factory.LoginAsync("demo.admin")).DefaultRequestHeaders.Authorization;

        var response = await client.PostAsJsonAsync("/api/whatsapp/send", new { to = "whatsapp:+15550000003", body = "Your test is ready" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var (request, form) = LastRequestTo("twilio.test");
        // The endpoint returns the message sid that the fake issued for this send.
        Assert.Equal(Fake.LastSid, (await response.Json()).Str("sid"));
        // The path carries the configured account sid, and the request authenticates with Basic
        // auth.
        Assert.Equal("/2010-04-01/Accounts/ACtest123/Messages.json", request.RequestUri!.AbsolutePath);
        Assert.Equal("Basic", request.Headers.Authorization!.Scheme);
        // The form is URL-encoded: ':' becomes %3A, '+' becomes %2B and spaces become '+'.
        Assert.Contains("To=whatsapp%3A%2B15550000003", form);
        Assert.Contains("From=whatsapp%3A%2B15550009999", form);
        Assert.Contains("Body=Your+test+is+ready", form);

        // An empty "to" or a whitespace-only body each get 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/whatsapp/send", new { to = "", body = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/whatsapp/send", new { to = "whatsapp:+1", body = " " })).StatusCode);
    }

    [Fact]
    public async Task Login_OfAUserWithAPhoneNumber_SendsTheLoginTemplate()
    {
        // Only requests after this point are inspected, so notifications from earlier tests are
        // ignored.
        var before = Fake.Requests.Count;
        var login = await factory.WhatsAppHost().CreateClient().PostAsJsonAsync("/api/auth/login", new { username = "demo.instructor1", password = "<demo-password>" });
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);

        // The notification is sent in the background.
        for (var i = 0; i < 50 && !Fake.Requests.Skip(before).Any(r => r.Body.Contains("ContentSid=HXlogin")); i++)
            await Task.Delay(100);
        // The loop above waits at most 50 × 100 ms = 5 s. Single then requires exactly one
        // login-template request since the snapshot.
        var form = Fake.Requests.Skip(before).Single(r => r.Body.Contains("ContentSid=HXlogin")).Body;
        Assert.Contains("To=whatsapp%3A%2B15550000002", form);
        // The template variables are JSON with "1" as the username and "2" as the role.
        // EscapeDataString matches the form encoding here because the text has no spaces.
        Assert.Contains(Uri.EscapeDataString("\"1\":\"demo.instructor1\",\"2\":\"Instructor\""), form);
    }
}
