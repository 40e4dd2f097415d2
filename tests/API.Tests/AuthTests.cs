using System.Net;
using System.Net.Http.Json;
using API.Services;
using Microsoft.EntityFrameworkCore;

namespace API.Tests;

[Collection("api")]
public class AuthTests(ApiFactory factory)
{
    /// <summary>
    /// All demo users share the demo password.
    /// </summary>
    private static object Credentials(string userName, string password = "<demo-password>") => new { username = userName, password };

    [Fact]
    public async Task Login_WithADemoUser_ReturnsJwtRoleAndIds()
    {
        var response = await factory.CreateClient().PostAsJsonAsync("/api/auth/login", Credentials("demo.instructor2"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = await response.Json();
        // A JWT has three dot-separated parts.
        Assert.Equal(3, body.Str("token").Split('.').Length);
        Assert.Equal("Instructor", body.Str("role"));
        Assert.Equal(PreloadedData.DemoUserId(4).ToString(), body.Str("userId"));
        Assert.Equal(PreloadedData.DefaultClientId.ToString(), body.Str("clientId"));
    }

    /// <summary>
    /// The account is left unlocked at the end, so later tests in the shared database can still log
    /// in as demo.student4.
    /// </summary>
    [Fact]
    public async Task Login_WrongPasswords_AreCountedAndLockTheAccountAfterFive()
    {
        var client = factory.CreateClient();
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            var wrong = await client.PostAsJsonAsync("/api/auth/login", Credentials("demo.student4", "not-the-password"));
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        }

        using var db = factory.NewContext();
        var user = await db.Users.SingleAsync(u => u.UserName == "demo.student4");
        Assert.Equal(5, user.FailedLoginAttempts);
        // The fifth failure sets a lockout that ends in the future.
        Assert.True(user.LockoutEnd > DateTime.UtcNow);

        // Even the right password is refused while locked.
        var locked = await client.PostAsJsonAsync("/api/auth/login", Credentials("demo.student4"));
        Assert.Equal(HttpStatusCode.Unauthorized, locked.StatusCode);
        Assert.Contains("locked", (await locked.Json()).Str("message"));
        var wrongWhileLocked = await client.PostAsJsonAsync("/api/auth/login", Credentials("demo.student4", "not-the-password"));
        Assert.Contains("locked", (await wrongWhileLocked.Json()).Str("message"));
        // A failure while locked does not push the lockout end further out.
        Assert.Equal(user.LockoutEnd, (await db.Users.AsNoTracking().SingleAsync(u => u.Id == user.Id)).LockoutEnd);

        // Once the lockout has run out, failures are counted from one again.
        await db.Users.Where(u => u.Id == user.Id).ExecuteUpdateAsync(u => u.SetProperty(x => x.LockoutEnd, DateTime.UtcNow.AddMinutes(-1)));
        await client.PostAsJsonAsync("/api/auth/login", Credentials("demo.student4", "not-the-password"));
        var after = await db.Users.AsNoTracking().SingleAsync(u => u.Id == user.Id);
        // The counter restarts at one and the lockout is cleared.
        Assert.Equal((1, null), (after.FailedLoginAttempts, after.LockoutEnd));
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/auth/login", Credentials("demo.student4"))).StatusCode);
    }

    [Fact]
    public async Task Login_UnknownUserOrMissingFields_IsRefused()
    {
        var client = factory.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/login", Credentials("nobody.here"))).StatusCode);
        // A missing password is a validation error, 400, not a failed login, 401.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/auth/login", new { username = "demo.admin" })).StatusCode);
    }

    [Fact]
    public async Task Register_CreatesAnActiveStudent_WhoLogsInWithTheirHashedPassword()
    {
        // The database is created anew each run, so this fixed username is free once per run.
        var response = await factory.CreateClient().PostAsJsonAsync("/api/auth/register",
            new { username = "reg.student", email = "reg.student@example.com", password = "secret1", confirmPassword = "secret1" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var userId = Guid.Parse((await response.Json()).Str("userId"));
        using var db = factory.NewContext();
        var user = await db.Users.SingleAsync(u => u.Id == userId);
        Assert.True(user.IsActive);
        Assert.Equal("Student", (await db.Roles.SingleAsync(r => r.Id == user.RoleId)).Name);
        // Only a BCrypt hash of the password is stored.
        Assert.True(BCrypt.Net.BCrypt.Verify("secret1", user.PasswordHash));

        var login = await factory.CreateClient().PostAsJsonAsync("/api/auth/login", Credentials("reg.student", "secret1"));
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
    }

    [Fact]
    public async Task Register_DuplicateUsernameOrEmail_OrPasswordMismatch_IsA400()
    {
        var client = factory.CreateClient();
        object Body(string user, string email, string confirm = "secret1") =>
            new { username = user, email, password = "secret1", confirmPassword = confirm };

        // Duplicate username, then duplicate email, then a confirmation that does not match.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/auth/register", Body("demo.admin", "other@example.com"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/auth/register", Body("other.user", "demo.admin@example.com"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/auth/register", Body("third.user", "third@example.com", "different"))).StatusCode);
    }

    [Fact]
    public async Task Me_ReturnsTheLoggedInUser_AndLogoutAnswers()
    {
        var client = await factory.LoginAsync("demo.instructor3");

        var me = await (await client.GetAsync("/api/auth/me")).Json();
        Assert.Equal(PreloadedData.DemoUserId(5).ToString(), me.Str("id"));
        Assert.Equal("Instructor", me.Str("role"));

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/auth/logout", null)).StatusCode);
    }

    [Fact]
    public async Task RoleRestrictions_KeepStudentsOutOfAdminAndInstructorEndpoints()
    {
        var student = await factory.LoginAsync("demo.student2");

        Assert.Equal(HttpStatusCode.Forbidden, (await student.GetAsync("/api/Settings")).StatusCode);
        // Role checks come before body validation, so an empty body gets 403, not 400.
        Assert.Equal(HttpStatusCode.Forbidden, (await student.PostAsJsonAsync("/api/StudentGroup", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await student.GetAsync("/api/StudentGroup")).StatusCode);
        // No token at all gives 401, while a token with the wrong role gives 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient().GetAsync("/api/StudentGroup")).StatusCode);
    }
}
