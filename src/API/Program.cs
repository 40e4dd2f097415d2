/*
 * Builds and runs the web API: binds option sections, registers the PostgreSQL context,
 * repositories, WhatsApp services and HTTP clients, and sets up JWT bearer authentication. After
 * Build, a startup scope creates the database if it is absent and seeds data when the development
 * flag is on. Requests then pass through the three custom middlewares, authentication,
 * authorization and the controllers, in that order.
 */
using System.Text;
using API.Configuration;
using API.Middleware;
using API.Services;
using API.WhatsApp;
using DataLayer;
using DataLayer.Interfaces;
using DataLayer.Services;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;

// Each options class binds the section its SectionName constant names; services read the values
// through IOptions<T>, as the link generator and the Twilio sender do.
builder.Services.Configure<TwilioOptions>(config.GetSection(TwilioOptions.SectionName));
builder.Services.Configure<OpenAIOptions>(config.GetSection(OpenAIOptions.SectionName));
builder.Services.Configure<ClaudeOptions>(config.GetSection(ClaudeOptions.SectionName));
builder.Services.Configure<WhatsAppAIOptions>(config.GetSection(WhatsAppAIOptions.SectionName));
builder.Services.Configure<WebAppOptions>(config.GetSection(WebAppOptions.SectionName));
builder.Services.Configure<DevelopmentFeaturesOptions>(config.GetSection(DevelopmentFeaturesOptions.SectionName));

// There is one context instance per request scope, so every scoped repository in a request shares
// it and its change tracker.
builder.Services.AddDbContext<OnlineEducationContext>(options =>
    options.UseNpgsql(config.GetConnectionString("DefaultConnection")));

builder.Services.AddScoped<IActivityLogRepository, ActivityLogRepository>();
builder.Services.AddScoped<IAnswerRepository, AnswerRepository>();
builder.Services.AddScoped<IAssessmentAnswerRepository, AssessmentAnswerRepository>();
builder.Services.AddScoped<ICourseRepository, CourseRepository>();
builder.Services.AddScoped<IEnrollmentRepository, EnrollmentRepository>();
builder.Services.AddScoped<IGroupCourseEnrollmentRepository, GroupCourseEnrollmentRepository>();
builder.Services.AddScoped<IInstructorRepository, InstructorRepository>();
builder.Services.AddScoped<IModuleRepository, ModuleRepository>();
builder.Services.AddScoped<INotificationRepository, NotificationRepository>();
builder.Services.AddScoped<IPreAuthTokenRepository, PreAuthTokenRepository>();
builder.Services.AddScoped<IQuestionRepository, QuestionRepository>();
builder.Services.AddScoped<IRoleRepository, RoleRepository>();
builder.Services.AddScoped<ISettingsRepository, SettingsRepository>();
builder.Services.AddScoped<IStudentGroupMemberRepository, StudentGroupMemberRepository>();
builder.Services.AddScoped<IStudentGroupRepository, StudentGroupRepository>();
builder.Services.AddScoped<IStudyMaterialContentRepository, StudyMaterialContentRepository>();
builder.Services.AddScoped<IStudyMaterialPageRepository, StudyMaterialPageRepository>();
builder.Services.AddScoped<IStudyMaterialRepository, StudyMaterialRepository>();
builder.Services.AddScoped<ITestAttemptRepository, TestAttemptRepository>();
builder.Services.AddScoped<ITestRepository, TestRepository>();
builder.Services.AddScoped<IUserProfileRepository, UserProfileRepository>();
builder.Services.AddScoped<IUserRepository, UserRepository>();
// Registered by its own type, since it implements no repository interface of its own.
builder.Services.AddScoped<ClientInformationRepository>();

builder.Services.AddScoped<IActivityLogService, ActivityLogService>();
builder.Services.AddHttpContextAccessor();
builder.Services.AddHttpClient();
// Each named client reads its API key from configuration when a client of that name is built, and
// sends it on every request made with that client.
builder.Services.AddHttpClient("openai", client => client.DefaultRequestHeaders.Authorization =
    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", config[$"{OpenAIOptions.SectionName}:ApiKey"]));
builder.Services.AddHttpClient("claude", client =>
{
    client.DefaultRequestHeaders.Add("x-api-key", config[$"{ClaudeOptions.SectionName}:ApiKey"]);
    client.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
});

// Registration sessions live in memory across messages.
builder.Services.AddSingleton<IWhatsAppRegistrationService, WhatsAppRegistrationService>();
builder.Services.AddScoped<IWhatsAppMessageProcessor, WhatsAppMessageProcessor>();
builder.Services.AddScoped<IWhatsAppAIService, WhatsAppAIService>();
builder.Services.AddScoped<IWhatsAppSender, TwilioWhatsAppSender>();
// These four are per request, so they can take the scoped repositories; the link generator uses
// the token repository.
builder.Services.AddScoped<IPreAuthLinkGenerator, PreAuthLinkGenerator>();

// The token's "sub" is the username: keep it as the name, so that ClaimTypes.NameIdentifier is the user id alone.
JsonWebTokenHandler.DefaultInboundClaimTypeMap.Remove(JwtRegisteredClaimNames.Sub);
// The Jwt section supplies Issuer, Audience and Key; without Key, GetBytes throws when the bearer
// options are first built.
var jwt = config.GetSection("Jwt");
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {
        // A token passes only if issuer, audience, lifetime and the signature with the shared
        // symmetric key all check out; NameClaimType Sub makes User.Identity.Name the username.
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            ValidIssuer = jwt["Issuer"],
            ValidAudience = jwt["Audience"],
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt["Key"]!)),
            NameClaimType = JwtRegisteredClaimNames.Sub
        };
    });
builder.Services.AddAuthorization();
builder.Services.AddControllers();

var app = builder.Build();

// A scope is needed to resolve the scoped context outside a request.
using (var scope = app.Services.CreateScope())
{
    var context = scope.ServiceProvider.GetRequiredService<OnlineEducationContext>();
    // EnsureCreated builds the schema from the model only when the database is absent; an existing
    // database is left as it is.
    context.Database.EnsureCreated();
    if (scope.ServiceProvider.GetRequiredService<IOptions<DevelopmentFeaturesOptions>>().Value.EnablePreloadedData)
    {
        PreloadedData.Seed(context);
    }
}

// Outermost first: the correlation id is set before the others read it, and the
// exception handler's JSON body passes back through the logging of the response.
app.UseMiddleware<RequestResponseLoggingMiddleware>();
app.UseMiddleware<PerformanceMonitoringMiddleware>();
app.UseMiddleware<ExceptionHandlingMiddleware>();

// Authentication sets the user before authorization checks it, and both run inside the three
// middlewares, so those also see requests rejected with 401 or 403.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();

public partial class Program;
