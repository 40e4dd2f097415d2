/*
 * Integration tests call the API's REST endpoints over HTTP, one test per resource, after logging
 * in through the shared ApiFactory as a demo admin, instructor or student. GetJson and Create send
 * a request, assert the 200 or 201 they expect and return the parsed body, so each test is a chain
 * of calls whose ids feed the next URL. Because the database and its preloaded demo data are
 * shared by the collection, tests key their rows by new Guids or Guid-suffixed names so exact
 * counts stay meaningful. One test also opens a database context to check stored state directly.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using API.Services;

namespace API.Tests;

/// <summary>The REST resources, one job each, as a logged-in user calls them.</summary>
[Collection("api")]
public class ResourceTests(ApiFactory factory)
{
    /// <summary>
    /// Preloaded demo ids used as foreign keys. The tests treat Student1 as the user behind the
    /// demo.student1 login: that login may read and write rows carrying this id, and demo.student2
    /// is refused.
    /// </summary>
    private static readonly Guid Student1 = PreloadedData.DemoUserId(3);
    private static readonly Guid Instructor1 = PreloadedData.DemoUserId(2);
    private static readonly Guid CourseId = PreloadedData.DemoCourseId;
    /// <summary>
    /// A module id from the sample data generator. The StudentGroup and StudyMaterial tests attach
    /// their rows to it so the by-module lookups have a module to point at.
    /// </summary>
    private static readonly Guid ModuleId = SampleDataGenerator.GetSampleModuleIds()[0];

    /// <summary>
    /// Fails the test unless the GET answers 200, so callers can index into the body without a
    /// status check. A 404 shows up as an assertion failure rather than a JSON read error.
    /// </summary>
    private static async Task<JsonElement> GetJson(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Json();
    }

    /// <summary>
    /// Requires 201 Created. Endpoints expected to answer 200, 400, 403 or 409 on a post are called
    /// with PostAsJsonAsync directly instead, as the validation checks below do.
    /// </summary>
    private static async Task<JsonElement> Create(HttpClient client, string url, object body)
    {
        var response = await client.PostAsJsonAsync(url, body);
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return await response.Json();
    }

    /// <summary>
    /// GetArrayLength throws if the element is not a JSON array, so using this on an endpoint that
    /// returns a single object fails the test loudly.
    /// </summary>
    private static int Count(JsonElement list) => list.GetArrayLength();

    [Fact]
    public async Task ActivityLog_CreateAndQueries_IncludingADateWithoutTimeZone()
    {
        var client = await factory.LoginAsync("demo.admin");
        // A fresh entity id guarantees that exactly one log row matches the entity query below,
        // whatever earlier tests have logged.
        var entityId = Guid.NewGuid();
        var log = await Create(client, "/api/ActivityLog", new { eventType = "ManualNote", entityType = "Course", entityId, userId = Student1 });

        Assert.Equal(log.Str("id"), (await GetJson(client, $"/api/ActivityLog/{log.Str("id")}")).Str("id"));
        Assert.Equal(1, Count(await GetJson(client, $"/api/ActivityLog/entity/Course/{entityId}")));
        Assert.Contains((await GetJson(client, $"/api/ActivityLog/user/{Student1}")).EnumerateArray(), l => l.Str("id") == log.Str("id"));
        Assert.Contains((await GetJson(client, "/api/ActivityLog/eventtype/ManualNote")).EnumerateArray(), l => l.Str("id") == log.Str("id"));
        // Both bounds are bare yyyy-MM-dd dates with no zone. The upper bound is tomorrow's UTC
        // date, so a row logged just now falls before it even when that date is read as midnight.
        Assert.Contains((await GetJson(client, $"/api/ActivityLog/daterange?from=2026-01-01&to={DateTime.UtcNow.AddDays(1):yyyy-MM-dd}")).EnumerateArray(), l => l.Str("id") == log.Str("id"));
        // count=1 must cap the result at one row even though other tests may have written many
        // logs.
        Assert.Equal(1, Count(await GetJson(client, "/api/ActivityLog/recent?count=1")));
    }

    [Fact]
    public async Task AnalyticsCache_NewRowDeactivatesTheOlder_AndLookUpsSkipInactiveOrExpired()
    {
        var client = await factory.LoginAsync("demo.admin");
        var student = Guid.NewGuid();
        // Two rows for the same student entity: the first has no data or expiry. Posting the
        // second is expected to deactivate the first rather than leave two active rows.
        var older = await Create(client, "/api/AnalyticsCache", new { entityType = "Student", entityId = student });
        var newer = await Create(client, "/api/AnalyticsCache", new { entityType = "Student", entityId = student, data = "{\"score\":9}", expiresAt = DateTime.UtcNow.AddDays(1) });

        // The lookup must return the newer row and its data, not the older one.
        var current = await GetJson(client, $"/api/AnalyticsCache/student/{student}");
        Assert.Equal((newer.Str("id"), "{\"score\":9}"), (current.Str("id"), current.Str("data")));
        // A separate context reads the stored row, not the response. The null-forgiving operator
        // means a row that was removed instead of deactivated fails the test with an exception.
        using (var db = factory.NewContext())
            Assert.False((await db.AnalyticsCache.FindAsync(Guid.Parse(older.Str("id"))))!.IsActive);

        var course = Guid.NewGuid();
        // An expiry one minute in the past makes the row expired the moment it is created, so the
        // course lookup is expected to give 404 even though the row exists.
        await Create(client, "/api/AnalyticsCache", new { entityType = "Course", entityId = course, expiresAt = DateTime.UtcNow.AddMinutes(-1) });
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/AnalyticsCache/course/{course}")).StatusCode);
        // The raw POST is kept so its Location header can be followed. This checks that the
        // created-at route points back to the same row.
        var located = await client.PostAsJsonAsync("/api/AnalyticsCache", new { entityType = "Course", entityId = Guid.NewGuid() });
        Assert.Equal((await located.Json()).Str("id"), (await GetJson(client, located.Headers.Location!.ToString())).Str("id"));

        // After the delete by entity type and id, the student lookup must find nothing active for
        // that pair.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/AnalyticsCache/Student/{student}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/AnalyticsCache/student/{student}")).StatusCode);
    }

    [Fact]
    public async Task Answer_Crud_ByQuestion_Correct_AndUnknownQuestionIs422()
    {
        var client = await factory.LoginAsync("demo.instructor1");
        // Borrows the question id of the first existing answer so the new answer hangs off a real
        // question. This needs the answer list to be non-empty.
        var questionId = (await GetJson(client, "/api/Answer"))[0].Str("questionId");
        var answer = await Create(client, "/api/Answer", new { questionId, answerText = "Madrid", isCorrect = false });
        var id = answer.Str("id");

        // The PUT repeats the id in the body as well as in the route.
        var updated = await client.PutAsJsonAsync($"/api/Answer/{id}", new { id, questionId, answerText = "Lyon", isCorrect = false });
        Assert.Equal("Lyon", (await updated.Json()).Str("answerText"));
        Assert.Contains((await GetJson(client, $"/api/Answer/question/{questionId}")).EnumerateArray(), a => a.Str("id") == id);
        // isCorrect stays false, so the new answer must appear in the full list for the question
        // but be left out of the correct-only list.
        Assert.DoesNotContain((await GetJson(client, $"/api/Answer/question/{questionId}/correct")).EnumerateArray(), a => a.Str("id") == id);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/Answer/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/Answer/{id}")).StatusCode);

        // A question id that matches no question is expected to give 422, not 404 or 400.
        var orphan = await client.PostAsJsonAsync("/api/Answer", new { questionId = Guid.NewGuid(), answerText = "x" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, orphan.StatusCode);
    }

    [Fact]
    public async Task CourseChat_PostHistorySoftDeleteAndClear_OnlyTheStudentOrAnAdmin()
    {
        var client = await factory.LoginAsync("demo.student1");
        var student = Student1;
        var first = await Create(client, "/api/CourseChat", new { courseId = CourseId, studentId = student, message = "When is the quiz?" });
        // The second post has no message text but still counts as a chat row, so the history holds
        // two entries.
        await Create(client, "/api/CourseChat", new { courseId = CourseId, studentId = student });
        var history = $"/api/CourseChat/course/{CourseId}/student/{student}";
        Assert.Contains((await GetJson(client, history)).EnumerateArray(), c => c.Str("message") == "When is the quiz?");
        // An exact count of two assumes no other test leaves chat rows for Student1 in the demo
        // course.
        Assert.Equal(2, Count(await GetJson(client, history)));

        var other = await factory.LoginAsync("demo.student2");
        var firstId = first.Str("id");
        // demo.student2 is refused on every route that would expose or change Student1's chat:
        // reading the history, listing all chats, clearing the history and editing a message.
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync(history)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync("/api/CourseChat")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.DeleteAsync(history)).StatusCode);
        // The edit is refused for the other student whatever student id its body carries.
        Assert.Equal(HttpStatusCode.Forbidden, (await other.PutAsJsonAsync($"/api/CourseChat/{firstId}", new { id = firstId, courseId = CourseId, studentId = PreloadedData.DemoUserId(6), message = "x" })).StatusCode);
        // createdAt is captured here to show that the owner's edit leaves it unchanged.
        var createdAt = (await GetJson(client, $"/api/CourseChat/{firstId}")).Str("createdAt");
        // The owner's edit sends a random studentId. The next check shows the stored studentId and
        // createdAt are kept and only the message text changes.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync($"/api/CourseChat/{firstId}", new { id = firstId, courseId = CourseId, studentId = Guid.NewGuid(), message = "When is the test?" })).StatusCode);
        var edited = await GetJson(client, $"/api/CourseChat/{firstId}");
        Assert.Equal((student.ToString(), "When is the test?", createdAt), (edited.Str("studentId"), edited.Str("message"), edited.Str("createdAt")));
        // An admin's list of all chats includes the student's message, unlike the list for
        // demo.student2 above.
        Assert.Contains((await GetJson(await factory.LoginAsync("demo.admin"), "/api/CourseChat")).EnumerateArray(), c => c.Str("id") == firstId);

        // Deleting one message hides it from get-by-id and takes the history from two entries to
        // one.
        await client.DeleteAsync($"/api/CourseChat/{first.Str("id")}");
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/CourseChat/{first.Str("id")}")).StatusCode);
        Assert.Equal(1, Count(await GetJson(client, history)));

        // A DELETE on the history URL clears the remaining entries for that student and course,
        // leaving an empty array rather than a 404.
        await client.DeleteAsync(history);
        Assert.Equal(0, Count(await GetJson(client, history)));
    }

    [Fact]
    public async Task Course_Crud_AndByTitle()
    {
        var client = await factory.LoginAsync("demo.admin");
        // The Guid suffix makes the title unique, so the ByTitle count below can be exact.
        var title = $"Course {Guid.NewGuid():N}";
        var course = await Create(client, "/api/Course", new { title });
        var id = course.Str("id");

        // The body id and the route id differ here, which is expected to give 400 before any
        // lookup.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"/api/Course/{Guid.NewGuid()}", new { id, title })).StatusCode);
        var updated = await client.PutAsJsonAsync($"/api/Course/{id}", new { id, title = title + " v2" });
        Assert.Equal(title + " v2", (await updated.Json()).Str("title"));
        // The lookup still uses the original title after the rename to title + " v2" and still
        // expects one match. ByTitle therefore matches titles that contain the given text, not
        // only exact ones.
        Assert.Equal(1, Count(await GetJson(client, $"/api/Course/ByTitle/{title}")));
        Assert.Contains((await GetJson(client, "/api/Course")).EnumerateArray(), c => c.Str("id") == id);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/Course/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/Course/{id}")).StatusCode);
    }

    [Fact]
    public async Task GroupCourseEnrollment_NeedsAGroup_EnrollsOnce_AndIsFoundByCourseAndGroup()
    {
        var instructor = await factory.LoginAsync("demo.instructor1");
        // The group is created with only createdBy, so every other group field takes its default.
        var group = await Create(instructor, "/api/StudentGroup", new { createdBy = Instructor1 });
        var groupId = group.Str("id");
        var course = Guid.NewGuid();

        // An enrollment for a group id that does not exist is expected to give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await instructor.PostAsJsonAsync("/api/GroupCourseEnrollment", new { studentGroupId = Guid.NewGuid(), courseId = course })).StatusCode);
        var enrollment = await Create(instructor, "/api/GroupCourseEnrollment", new { studentGroupId = groupId, courseId = course });
        // Ending the enrollment with isActive false lets the same group enrol in the same course
        // again. A second active enrollment for the pair is refused with 400.
        var ended = new { id = enrollment.Str("id"), studentGroupId = groupId, courseId = course, isActive = false };
        Assert.Equal(HttpStatusCode.OK, (await instructor.PutAsJsonAsync($"/api/GroupCourseEnrollment/{ended.id}", ended)).StatusCode);
        var again = await Create(instructor, "/api/GroupCourseEnrollment", new { studentGroupId = groupId, courseId = course });
        Assert.Equal(HttpStatusCode.BadRequest, (await instructor.PostAsJsonAsync("/api/GroupCourseEnrollment", new { studentGroupId = groupId, courseId = course })).StatusCode);

        // Two rows now exist for the pair, the ended one and the new one, yet each lookup returns
        // one row, the new one. So these lookups leave out inactive enrollments.
        Assert.Equal(1, Count(await GetJson(instructor, $"/api/GroupCourseEnrollment/course/{course}")));
        Assert.Equal(1, Count(await GetJson(instructor, $"/api/GroupCourseEnrollment/group/{groupId}")));
        Assert.Equal(again.Str("id"), (await GetJson(instructor, $"/api/GroupCourseEnrollment/group/{groupId}/course/{course}")).Str("id"));

        var student = await factory.LoginAsync("demo.student1");
        // Students may not create group enrollments.
        Assert.Equal(HttpStatusCode.Forbidden, (await student.PostAsJsonAsync("/api/GroupCourseEnrollment", new { studentGroupId = groupId, courseId = Guid.NewGuid() })).StatusCode);
    }

    [Fact]
    public async Task InstructorChatMessage_PostConversationReadFlagsAndSoftDelete_ByItsParticipants()
    {
        var client = await factory.LoginAsync("demo.student1");
        var course = Guid.NewGuid();
        // The student sends the message, so it starts out read by the student and unread by the
        // instructor.
        var message = await Create(client, "/api/InstructorChatMessage", new { instructorUserId = Instructor1, studentId = Student1, courseId = course, senderRole = "Student", message = "Can I resit?" });
        var id = message.Str("id");
        Assert.True(message.GetProperty("isReadByStudent").GetBoolean());
        Assert.False(message.GetProperty("isReadByInstructor").GetBoolean());

        // The course id is new, so this conversation holds only the one message and index 0 is
        // that message.
        Assert.Equal("Can I resit?", (await GetJson(client, $"/api/InstructorChatMessage/conversation/{Instructor1}/{Student1}/{course}"))[0].Str("message"));
        Assert.Contains((await GetJson(client, $"/api/InstructorChatMessage/instructor/{Instructor1}")).EnumerateArray(), m => m.Str("id") == id);
        Assert.Contains((await GetJson(client, $"/api/InstructorChatMessage/student/{Student1}")).EnumerateArray(), m => m.Str("id") == id);

        // Marking the conversation read for the Instructor role sets the instructor flag checked
        // next. The status of this call is not asserted.
        await client.PutAsync($"/api/InstructorChatMessage/markread-conversation?instructorUserId={Instructor1}&studentId={Student1}&courseId={course}&readerRole=Instructor", null);
        Assert.True((await GetJson(client, $"/api/InstructorChatMessage/{id}")).GetProperty("isReadByInstructor").GetBoolean());
        // Marking a single message read for the Student role answers 204.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsync($"/api/InstructorChatMessage/{id}/markread?readerRole=Student", null)).StatusCode);

        // demo.student2 is not a participant, so listing, posting into and deleting from this
        // conversation are all refused.
        var other = await factory.LoginAsync("demo.student2");
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync("/api/InstructorChatMessage")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.PostAsJsonAsync("/api/InstructorChatMessage", new { instructorUserId = Instructor1, studentId = Student1, courseId = course, senderRole = "Instructor", message = "No." })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.DeleteAsync($"/api/InstructorChatMessage/{id}")).StatusCode);

        // After the participant deletes the message, get-by-id gives 404.
        await client.DeleteAsync($"/api/InstructorChatMessage/{id}");
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/InstructorChatMessage/{id}")).StatusCode);
    }

    [Fact]
    public async Task Instructor_Crud_AndByUserId()
    {
        var client = await factory.LoginAsync("demo.admin");
        var userId = Guid.NewGuid();
        var instructor = await Create(client, "/api/Instructor", new { userId });
        var id = instructor.Str("id");

        // ByUserId returns an array even though one user id is expected to have one instructor
        // row.
        Assert.Equal(id, (await GetJson(client, $"/api/Instructor/ByUserId/{userId}"))[0].Str("id"));
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/Instructor/{id}", new { id, userId })).StatusCode);
        // The route and body ids agree here but match no instructor, so the answer is 404 rather
        // than 400.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync($"/api/Instructor/{Guid.Empty}", new { id = Guid.Empty, userId })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/Instructor/{id}")).StatusCode);
        // A second delete of the same id gives 404, not 204.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/Instructor/{id}")).StatusCode);
    }

    [Fact]
    public async Task Module_Crud_AndByTitle()
    {
        var client = await factory.LoginAsync("demo.instructor1");
        var title = $"Module {Guid.NewGuid():N}";
        var module = await Create(client, "/api/Module", new { courseId = CourseId, title, sequenceOrder = 9 });
        var id = module.Str("id");

        // The module's link URL is built from its id: a module with id X gets "/modules/X".
        Assert.Equal($"/modules/{id}", module.Str("linkUrl"));
        // The update omits sequenceOrder and is still accepted.
        var updated = await client.PutAsJsonAsync($"/api/Module/{id}", new { id, courseId = CourseId, title = title + " v2" });
        Assert.Equal(title + " v2", (await updated.Json()).Str("title"));
        // As with courses, the original title still finds the renamed module, so this lookup also
        // matches on contained text.
        Assert.Equal(1, Count(await GetJson(client, $"/api/Module/ByTitle/{title}")));
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/Module/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/Module/{id}")).StatusCode);
    }

    [Fact]
    public async Task Notification_UnreadCountsFollowReadMarks_AndAreTheUsersOwn()
    {
        var client = await factory.LoginAsync("demo.admin");
        var user = Guid.NewGuid();
        var single = await Create(client, "/api/Notification", new { userId = user, message = "Quiz tomorrow" });
        // The bulk endpoint returns how many notifications it created (two here) rather than the
        // rows.
        var bulk = await client.PostAsJsonAsync("/api/Notification/bulk", new[] { new { userId = user }, new { userId = user } });
        Assert.Equal(2, (await bulk.Json()).GetInt32());

        // take=2 limits the list to two of the user's three notifications.
        Assert.Equal(2, Count(await GetJson(client, $"/api/Notification/user/{user}?take=2")));
        Assert.Equal(3, (await GetJson(client, $"/api/Notification/user/{user}/unreadcount")).GetInt32());
        // Marking the single notification read drops the unread count from three to two.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsync($"/api/Notification/{single.Str("id")}/read", null)).StatusCode);
        Assert.Equal("Quiz tomorrow", (await GetJson(client, $"/api/Notification/{single.Str("id")}")).Str("message"));
        Assert.Equal(2, Count(await GetJson(client, $"/api/Notification/user/{user}/unread")));
        // readall returns how many rows it changed. The single notification was already read, so
        // it reports 2, not 3, and the count afterwards is 0.
        Assert.Equal(2, (await (await client.PutAsync($"/api/Notification/user/{user}/readall", null)).Json()).GetInt32());
        Assert.Equal(0, (await GetJson(client, $"/api/Notification/user/{user}/unreadcount")).GetInt32());
        var student = await factory.LoginAsync("demo.student1");
        // A student may read their own unread list but not another user's notifications.
        Assert.Equal(HttpStatusCode.Forbidden, (await student.GetAsync($"/api/Notification/user/{user}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await student.GetAsync($"/api/Notification/user/{Student1}/unread")).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/Notification/{single.Str("id")}")).StatusCode);
        // Once the notification is deleted, marking it read gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsync($"/api/Notification/{single.Str("id")}/read", null)).StatusCode);
    }

    [Fact]
    public async Task StudentGroup_CrudAndQueries_PublicOnesWithoutLogin()
    {
        var client = await factory.LoginAsync("demo.instructor1");
        var course = Guid.NewGuid();
        // All optional links are filled in so that each by-course, by-module, by-instructor and
        // by-creator query below can find this group.
        var group = await Create(client, "/api/StudentGroup", new { name = "Evening cohort", courseId = course, moduleId = ModuleId, instructorId = Instructor1, createdBy = Instructor1, isPublic = true });
        var id = group.Str("id");

        Assert.Equal(1, Count(await GetJson(client, $"/api/StudentGroup/course/{course}")));
        foreach (var query in new[] { $"module/{ModuleId}", $"instructor/{Instructor1}", $"creator/{Instructor1}", "active" })
            Assert.Contains((await GetJson(client, $"/api/StudentGroup/{query}")).EnumerateArray(), g => g.Str("id") == id);
        // CreateClient gives a client with no login. The public list must still include the group
        // while it is public.
        Assert.Contains((await GetJson(factory.CreateClient(), "/api/StudentGroup/public")).EnumerateArray(), g => g.Str("id") == id && g.Str("name") == "Evening cohort");

        // The update leaves name out and sets isPublic false. The returned body reflects the new
        // flag.
        var updated = await client.PutAsJsonAsync($"/api/StudentGroup/{id}", new { id, courseId = course, createdBy = Instructor1, isPublic = false });
        Assert.False((await updated.Json()).GetProperty("isPublic").GetBoolean());
        // The group has no members yet, so the member count is 0.
        Assert.Equal(0, (await GetJson(client, $"/api/StudentGroup/{id}/members/count")).GetInt32());
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/StudentGroup/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/StudentGroup/{id}")).StatusCode);
    }

    [Fact]
    public async Task StudentGroupMember_ApprovalCapacityAndTheGroupCount()
    {
        var client = await factory.LoginAsync("demo.instructor1");
        // A capacity of two with approval required, so new members start Pending and only some
        // statuses count toward the limit.
        var group = await Create(client, "/api/StudentGroup", new { createdBy = Instructor1, maxMembers = 2, requireApproval = true });
        var groupId = group.Str("id");
        // Reads the group's stored currentMemberCount, so each check sees the count after the last
        // member change.
        async Task<int> GroupCount() => (await GetJson(client, $"/api/StudentGroup/{groupId}")).GetProperty("currentMemberCount").GetInt32();

        var pending = await Create(client, "/api/StudentGroupMember", new { studentGroupId = groupId, studentId = Student1 });
        // Approval is required, so the first join is Pending and the group count stays 0.
        Assert.Equal("Pending", pending.Str("status"));
        Assert.Equal(0, await GroupCount());
        // A second request from the same student while the first is pending is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/StudentGroupMember", new { studentGroupId = groupId, studentId = Student1 })).StatusCode);
        Assert.Equal(1, Count(await GetJson(client, $"/api/StudentGroupMember/group/{groupId}/pending")));

        // The approve body is only the instructor's id sent as a JSON value. Approval turns the
        // member Active and raises the count to 1.
        var approved = await client.PutAsJsonAsync($"/api/StudentGroupMember/{pending.Str("id")}/approve", Instructor1);
        Assert.Equal("Active", (await approved.Json()).Str("status"));
        Assert.Equal(1, await GroupCount());

        // Posting with status Active skips the pending step, so the count reaches 2, the group's
        // maximum.
        var second = await Create(client, "/api/StudentGroupMember", new { studentGroupId = groupId, studentId = Guid.NewGuid(), status = "Active" });
        Assert.Equal(2, await GroupCount());
        // With two active members and maxMembers 2, a third join is refused with 400.
        var full = await client.PostAsJsonAsync("/api/StudentGroupMember", new { studentGroupId = groupId, studentId = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.BadRequest, full.StatusCode);

        var secondId = second.Str("id");
        // Suspending the second member lowers the count to 1 and removes them from the active
        // list. The count follows Active members only.
        var suspended = await client.PutAsJsonAsync($"/api/StudentGroupMember/{secondId}", new { id = secondId, studentGroupId = groupId, studentId = second.Str("studentId"), status = "Suspended" });
        Assert.Equal(HttpStatusCode.OK, suspended.StatusCode);
        Assert.Equal(1, await GroupCount());
        Assert.Equal(1, Count(await GetJson(client, $"/api/StudentGroupMember/group/{groupId}/active")));

        // isActive false marks the suspended member as having left, which lets the same student
        // join again as a new row.
        var left = new { id = secondId, studentGroupId = groupId, studentId = second.Str("studentId"), status = "Suspended", isActive = false };
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/StudentGroupMember/{secondId}", left)).StatusCode);
        var rejoined = await Create(client, "/api/StudentGroupMember", new { studentGroupId = groupId, studentId = left.studentId });
        // A repeat join while the new row exists is refused, and the response text says the
        // student is already a member.
        var twice = await client.PostAsJsonAsync("/api/StudentGroupMember", new { studentGroupId = groupId, studentId = left.studentId });
        Assert.Contains("already a member", await twice.Content.ReadAsStringAsync());
        // The group-and-student lookup returns the new row, not the inactive one.
        Assert.Equal(rejoined.Str("id"), (await GetJson(client, $"/api/StudentGroupMember/group/{groupId}/student/{left.studentId}")).Str("id"));

        // Approval updated the original pending row in place, so Student1's membership keeps its
        // first id.
        Assert.Equal(pending.Str("id"), (await GetJson(client, $"/api/StudentGroupMember/group/{groupId}/student/{Student1}")).Str("id"));
        Assert.Contains((await GetJson(client, $"/api/StudentGroupMember/student/{Student1}")).EnumerateArray(), m => m.Str("id") == pending.Str("id"));
        // Removing Student1's active membership takes the count to 0. The rejoined row does not
        // add to it.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/StudentGroupMember/{pending.Str("id")}")).StatusCode);
        Assert.Equal(0, await GroupCount());
        // Two rows remain, the inactive one and the rejoined one, so the plain group list includes
        // inactive members.
        Assert.Equal(2, Count(await GetJson(client, $"/api/StudentGroupMember/group/{groupId}")));
    }

    [Fact]
    public async Task StudyMaterial_ItsContentAndPages_CrudAndLookUps()
    {
        var client = await factory.LoginAsync("demo.instructor1");
        var title = $"Notes {Guid.NewGuid():N}";
        var material = await Create(client, "/api/StudyMaterial", new { moduleId = ModuleId, title, materialType = "PDF" });
        var materialId = material.Str("id");
        Assert.Equal(1, Count(await GetJson(client, $"/api/StudyMaterial/ByTitle/{title}")));
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/StudyMaterial/{materialId}", new { id = materialId, moduleId = ModuleId, title })).StatusCode);

        var student = await factory.LoginAsync("demo.student1");
        // Students may not add content to study material.
        Assert.Equal(HttpStatusCode.Forbidden, (await student.PostAsJsonAsync("/api/StudyMaterialContent", new { studyMaterialId = materialId, content = "Mine" })).StatusCode);
        var content = await Create(client, "/api/StudyMaterialContent", new { studyMaterialId = materialId, content = "Chapter 1" });
        var contentId = content.Str("id");
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/StudyMaterialContent/{contentId}", new { id = contentId, studyMaterialId = materialId, content = "Chapter 1 v2" })).StatusCode);
        // The by-material lookup returns a single content object, not an array, and shows the
        // updated text.
        Assert.Equal("Chapter 1 v2", (await GetJson(client, $"/api/StudyMaterialContent/bymaterial/{materialId}")).Str("content"));

        var page = await Create(client, "/api/StudyMaterialPage", new { studyMaterialContentId = contentId, content = "Page one" });
        Assert.Equal("Page one", (await GetJson(client, $"/api/StudyMaterialPage/bycontent/{contentId}"))[0].Str("content"));

        // Rows are deleted from the page up, then content, then material, each answering 204.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/StudyMaterialPage/{page.Str("id")}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/StudyMaterialContent/{contentId}")).StatusCode);
        // With its content gone, the material's content lookup gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/StudyMaterialContent/bymaterial/{materialId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/StudyMaterial/{materialId}")).StatusCode);
    }

    [Fact]
    public async Task UserProfile_KeyedByUserId_CrudAndByFirstName()
    {
        var client = await factory.LoginAsync("demo.admin");
        var userId = Guid.NewGuid();
        // A Guid suffix makes the first name unique so the ByFirstName count can be exact.
        var firstName = $"Zed{Guid.NewGuid():N}";
        var profile = await Create(client, "/api/UserProfile", new { userId, firstName, lastName = "Zulu" });
        Assert.Equal(userId.ToString(), profile.Str("userId"));

        // Profiles are addressed by user id in every route, not by a separate profile id.
        var updated = await client.PutAsJsonAsync($"/api/UserProfile/{userId}", new { userId, firstName, occupation = "Pilot" });
        Assert.Equal("Pilot", (await updated.Json()).Str("occupation"));
        Assert.Equal(1, Count(await GetJson(client, $"/api/UserProfile/ByFirstName/{firstName}")));
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/UserProfile/{userId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/UserProfile/{userId}")).StatusCode);
    }

    [Fact]
    public async Task ClientInformation_CrudQueriesStatusAndStatistics()
    {
        var client = await factory.LoginAsync("demo.admin");
        // "C" plus 32 hex digits, cut to 12 characters and upper-cased: "C" followed by the first
        // 11 hex digits. Each run gets a fresh code and domain.
        var code = $"C{Guid.NewGuid():N}"[..12].ToUpperInvariant();
        var created = await Create(client, "/api/ClientInformation",
            new { name = "Acme", clientInformationCode = code, domain = $"{code}.test", subscriptionTier = "Gold", subscriptionEndDate = DateTime.UtcNow.AddDays(10) });
        var id = created.Str("id");

        Assert.Equal(id, (await GetJson(client, $"/api/ClientInformation/code/{code}")).Str("id"));
        Assert.Equal(id, (await GetJson(client, $"/api/ClientInformation/domain/{code}.test")).Str("id"));
        Assert.Contains((await GetJson(client, "/api/ClientInformation/expiring?days=30")).EnumerateArray(), c => c.Str("id") == id);
        Assert.DoesNotContain((await GetJson(client, "/api/ClientInformation/expired")).EnumerateArray(), c => c.Str("id") == id);
        Assert.Contains((await GetJson(client, "/api/ClientInformation/tier/Gold")).EnumerateArray(), c => c.Str("id") == id);

        // Update and status change both answer 204, unlike most other resources here, so the
        // stored row is read back to check them.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync($"/api/ClientInformation/{id}", new { id, name = "Acme Ltd", clientInformationCode = code })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PatchAsync($"/api/ClientInformation/{id}/status?isActive=false", null)).StatusCode);
        var stored = await GetJson(client, $"/api/ClientInformation/{id}");
        Assert.Equal("Acme Ltd", stored.Str("name"));
        Assert.False(stored.GetProperty("isActive").GetBoolean());
        // After the status patch sets isActive false, the client drops out of the active list.
        Assert.DoesNotContain((await GetJson(client, "/api/ClientInformation/active")).EnumerateArray(), c => c.Str("id") == id);

        var statistics = await GetJson(client, $"/api/ClientInformation/{PreloadedData.DefaultClientId}/statistics");
        // Statistics for the default client rely on the preloaded demo data holding at least ten
        // users.
        Assert.True(statistics.GetProperty("totalUsers").GetInt32() >= 10);

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/ClientInformation/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/ClientInformation/{id}")).StatusCode);
    }

    [Fact]
    public async Task ClientInformation_CodeAndDomainConflicts_AndTheDefaultStays()
    {
        var client = await factory.LoginAsync("demo.admin");
        var other = await Create(client, "/api/ClientInformation", new { name = "Other", clientInformationCode = "OTHER-CODE", domain = "other.test" });
        var otherId = other.Str("id");

        // The code differs from the stored "OTHER-CODE" only in case and still conflicts, so code
        // comparison ignores case.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("/api/ClientInformation", new { name = "X", clientInformationCode = "other-code" })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("/api/ClientInformation", new { name = "X", domain = "other.test" })).StatusCode);
        // Taking the default client's joining code is a conflict even on update.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PutAsJsonAsync($"/api/ClientInformation/{otherId}",
            new { id = otherId, name = "Other", clientInformationCode = PreloadedData.DefaultJoiningCode })).StatusCode);
        // Sending a client's own code and domain back on update is not a conflict with itself.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync($"/api/ClientInformation/{otherId}",
            new { id = otherId, name = "Other", clientInformationCode = "OTHER-CODE", domain = "other.test" })).StatusCode);

        // The default client cannot be deleted (400) and is still there afterwards.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync($"/api/ClientInformation/{PreloadedData.DefaultClientId}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"/api/ClientInformation/{PreloadedData.DefaultClientId}")).StatusCode);
    }

    [Fact]
    public async Task TestAttempt_CrudAndQueries_WriteActivityLogRowsForEachStatusChange_GradedByStaffOnly()
    {
        var client = await factory.LoginAsync("demo.student6");
        var student = PreloadedData.DemoUserId(10);
        // attemptDate carries no zone designator. The test relies on demo.student6 being allowed
        // to act for student id 10.
        var attempt = await Create(client, "/api/TestAttempt", new { testId = PreloadedData.SampleTestId, studentId = student, attemptNumber = 1, attemptDate = "2026-12-01T09:00:00" });
        var id = attempt.Str("id");
        // A new attempt counts as in progress for this student and test.
        Assert.Equal(id, (await GetJson(client, $"/api/TestAttempt/inprogress/{student}/{PreloadedData.SampleTestId}")).Str("id"));

        // Builds the full PUT body for a given status and optional score. id, test, student and
        // attempt number never change between calls.
        object Body(string status, int? score = null) => new { id, testId = PreloadedData.SampleTestId, studentId = student, attemptNumber = 1, status, score };
        // The student may submit the attempt for marking but may not set Completed with a score,
        // either on update or by posting a new attempt.
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/TestAttempt/{id}", Body("PendingMarking"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PutAsJsonAsync($"/api/TestAttempt/{id}", Body("Completed", 5))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("/api/TestAttempt", new { testId = PreloadedData.SampleTestId, studentId = student, status = "Completed", score = 5 })).StatusCode);
        var other = await factory.LoginAsync("demo.student1");
        // Another student may not change this attempt, while its owner may abandon it.
        Assert.Equal(HttpStatusCode.Forbidden, (await other.PutAsJsonAsync($"/api/TestAttempt/{id}", Body("Abandoned"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/TestAttempt/{id}", Body("Abandoned"))).StatusCode);
        var instructor = await factory.LoginAsync("demo.instructor1");
        // Only staff may grade: the instructor's Completed with score 5 is accepted where the
        // student's was refused.
        Assert.Equal(HttpStatusCode.OK, (await instructor.PutAsJsonAsync($"/api/TestAttempt/{id}", Body("Completed", 5))).StatusCode);

        var admin = await factory.LoginAsync("demo.admin");
        // The events are sorted by name so the check ignores their order. Create, submit, abandon
        // and grade each log one event, and the refused calls log none, so exactly four are
        // expected.
        var events = (await GetJson(admin, $"/api/ActivityLog/entity/TestAttempt/{id}")).EnumerateArray().Select(l => l.Str("eventType")).OrderBy(e => e);
        Assert.Equal(new[] { "TestAbandoned", "TestGraded", "TestStarted", "TestSubmitted" }, events);

        // Single assumes this student has no other attempts in the shared data.
        Assert.Single((await GetJson(client, $"/api/TestAttempt/GetByStudentId/{student}")).EnumerateArray());
        // The graded attempt is listed among completed attempts.
        Assert.Contains((await GetJson(client, "/api/TestAttempt/ByIsCompleted/true")).EnumerateArray(), a => a.Str("id") == id);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/TestAttempt/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/TestAttempt/{id}")).StatusCode);
    }

    [Fact]
    public async Task Settings_AdminCrudAndLookUps_ActiveForAnyUser()
    {
        var admin = await factory.LoginAsync("demo.admin");
        var platform = $"Platform{Guid.NewGuid():N}";
        var settings = await Create(admin, "/api/Settings", new { platformName = platform, institutionName = "Demo Institute" });
        var id = settings.Str("id");

        var updated = await admin.PutAsJsonAsync($"/api/Settings/{id}", new { id, platformName = platform + "2", institutionName = "Demo Institute" });
        Assert.Equal(platform + "2", (await updated.Json()).Str("platformName"));
        // The lookup uses the renamed platform name, the original plus "2", and expects exactly
        // one match.
        Assert.Equal(1, Count(await GetJson(admin, $"/api/Settings/platform/{platform}2")));
        Assert.Contains((await GetJson(admin, "/api/Settings/institution/Demo Institute")).EnumerateArray(), s => s.Str("id") == id);

        var student = await factory.LoginAsync("demo.student1");
        // Any logged-in user may read the active settings, and the active lookup is expected to
        // return the row just created.
        Assert.Equal(id, (await GetJson(student, "/api/Settings/active")).Str("id"));
        // Deleting settings is admin-only: the student gets 403 and the admin gets 204.
        Assert.Equal(HttpStatusCode.Forbidden, (await student.DeleteAsync($"/api/Settings/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/Settings/{id}")).StatusCode);
    }
}
