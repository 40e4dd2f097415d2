/*
 * Entity Framework context for the PostgreSQL database: one DbSet per stored type, plus a model
 * that gives UserProfile its key and adds foreign keys for answers and attempt answers. A static
 * constructor turns on the Npgsql legacy timestamp switch before any context exists, which has to
 * happen before Npgsql first handles a DateTime. Program registers the context per request and
 * calls EnsureCreated on it at startup.
 */
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer;

public class OnlineEducationContext : DbContext
{
    // DateTime values are stored as given (UTC from the code, or as a client sends them), without a time zone.
    static OnlineEducationContext() => AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

    /// <summary>
    /// Options, including the Npgsql connection, come from the AddDbContext registration.
    /// </summary>
    public OnlineEducationContext(DbContextOptions<OnlineEducationContext> options) : base(options)
    {
    }

    public DbSet<User> Users { get; set; }
    public DbSet<Role> Roles { get; set; }
    public DbSet<UserProfile> UserProfiles { get; set; }
    public DbSet<ClientInformation> ClientInformations { get; set; }
    public DbSet<Course> Courses { get; set; }
    public DbSet<Module> Modules { get; set; }
    public DbSet<StudyMaterial> StudyMaterials { get; set; }
    public DbSet<StudyMaterialContent> StudyMaterialContents { get; set; }
    public DbSet<StudyMaterialPage> StudyMaterialPages { get; set; }
    public DbSet<Test> Tests { get; set; }
    public DbSet<Question> Questions { get; set; }
    public DbSet<Answer> Answers { get; set; }
    public DbSet<AssessmentAnswer> AssessmentAnswers { get; set; }
    public DbSet<TestAttempt> TestAttempts { get; set; }
    public DbSet<Enrollment> Enrollments { get; set; }
    public DbSet<Instructor> Instructors { get; set; }
    public DbSet<Notification> Notifications { get; set; }
    public DbSet<Settings> Settings { get; set; }
    public DbSet<StudentGroup> StudentGroups { get; set; }
    public DbSet<StudentGroupMember> StudentGroupMembers { get; set; }
    public DbSet<GroupCourseEnrollment> GroupCourseEnrollments { get; set; }
    public DbSet<CourseChat> CourseChats { get; set; }
    public DbSet<InstructorChatMessage> InstructorChatMessages { get; set; }
    public DbSet<AnalyticsCache> AnalyticsCache { get; set; }
    public DbSet<ActivityLog> ActivityLogs { get; set; }
    public DbSet<PreAuthToken> PreAuthTokens { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // UserProfile is keyed by UserId, so CrudRepository's Key is UserId and GetByIdAsync for a
        // profile takes the user's id.
        modelBuilder.Entity<UserProfile>().HasKey(p => p.UserId);

        // The controllers turn these constraints' errors into 422 by their names.
        modelBuilder.Entity<Answer>().HasOne<Question>().WithMany().HasForeignKey(a => a.QuestionId);
        // With no navigation arguments these add only the constraints: saving an answer or attempt
        // answer whose QuestionId or TestAttemptId matches no row fails in the database.
        modelBuilder.Entity<AssessmentAnswer>().HasOne<TestAttempt>().WithMany().HasForeignKey(a => a.TestAttemptId);
        modelBuilder.Entity<AssessmentAnswer>().HasOne<Question>().WithMany().HasForeignKey(a => a.QuestionId);
    }
}
