/*
 * Turns one inbound WhatsApp message into a single plain-text reply. ProcessAsync strips the
 * sender address down to a phone number and looks up the user. Unknown numbers go to the
 * registration service. For known users the lowercased text is classified: blank text, greetings
 * and "help" get a welcome, and instructors go to the AI service. Students are routed by keyword
 * to one data builder, and any other text goes to the AI service. Each builder reads enrollments,
 * courses, modules, tests, attempts or materials through the repositories and writes
 * WhatsApp-style *bold* and _italic_ text with links from the link generator. No state is kept
 * between calls, so every reply is built fresh from repository reads.
 */
using System.Text;
using DataLayer.Interfaces;
using Microsoft.Extensions.Logging;

namespace API.WhatsApp
{
    /// <summary>
    /// Builds a plain-text WhatsApp reply for an inbound message. All data access
    /// is delegated to DataLayer repositories. Never touches EF directly.
    /// </summary>
    public class WhatsAppMessageProcessor : IWhatsAppMessageProcessor
    {
        // ── Core repositories ────────────────────────────────────────────────
        private readonly IUserRepository _userRepository;
        private readonly IUserProfileRepository _userProfileRepository;

        // ── Assessment repositories ──────────────────────────────────────────
        private readonly IEnrollmentRepository _enrollmentRepository;
        private readonly ICourseRepository _courseRepository;
        private readonly IModuleRepository _moduleRepository;
        private readonly ITestRepository _testRepository;
        private readonly ITestAttemptRepository _testAttemptRepository;
        private readonly IStudyMaterialRepository _studyMaterialRepository;
        private readonly IRoleRepository _roleRepository;

        // ── Services ─────────────────────────────────────────────────────────
        private readonly IWhatsAppAIService _aiService;
        private readonly IWhatsAppRegistrationService _registrationService;
        /// <summary>
        /// The link generator is called with the user id, the client information id, a target URL
        /// and a label. A null result means no link is written, so every builder checks the result
        /// before adding a link line.
        /// </summary>
        private readonly IPreAuthLinkGenerator _linkGenerator;
        private readonly ILogger<WhatsAppMessageProcessor> _logger;

        public WhatsAppMessageProcessor(
            IUserRepository userRepository,
            IUserProfileRepository userProfileRepository,
            IEnrollmentRepository enrollmentRepository,
            ICourseRepository courseRepository,
            IModuleRepository moduleRepository,
            ITestRepository testRepository,
            ITestAttemptRepository testAttemptRepository,
            IStudyMaterialRepository studyMaterialRepository,
            IRoleRepository roleRepository,
            IWhatsAppAIService aiService,
            IWhatsAppRegistrationService registrationService,
            IPreAuthLinkGenerator linkGenerator,
            ILogger<WhatsAppMessageProcessor> logger)
        {
            _userRepository = userRepository;
            _userProfileRepository = userProfileRepository;
            _enrollmentRepository = enrollmentRepository;
            _courseRepository = courseRepository;
            _moduleRepository = moduleRepository;
            _testRepository = testRepository;
            _testAttemptRepository = testAttemptRepository;
            _studyMaterialRepository = studyMaterialRepository;
            _roleRepository = roleRepository;
            _aiService = aiService;
            _registrationService = registrationService;
            _linkGenerator = linkGenerator;
            _logger = logger;
        }

        /// <summary>
        /// The order of checks decides the reply: lookup failure, then unknown number, then
        /// greeting or help, then instructor role, then student keywords, then the AI fallback. For
        /// example "hi" from an instructor gets the welcome, because the greeting test runs before
        /// the role test.
        /// </summary>
        public async Task<string> ProcessAsync(string from, string body)
        {
            // The normalized number is both the key for the user lookup and the value handed to
            // the registration flow.
            var phone = NormalizePhone(from);
            _logger.LogInformation("Processing WhatsApp message from {Phone}", phone);

            // Look up user by phone number
            Models.User? user;
            // Only the user lookup is wrapped here. A repository failure returns a fixed apology
            // instead of being treated as an unknown number and sent into registration.
            try
            {
                user = await _userRepository.GetByPhoneNumberAsync(phone);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error looking up user by phone {Phone}", phone);
                return "Sorry, we could not look up your account. Please try again later.";
            }

            // No active account at this number → start / continue the registration flow
            if (user == null)
            {
                _logger.LogInformation("Unknown phone {Phone} — routing to registration flow", phone);
                // Registration gets the raw body rather than the trimmed, lowercased intent, and
                // its reply is returned unchanged.
                return await _registrationService.ProcessAsync(phone, body);
            }

            // A null body becomes empty, then the text is trimmed and lowercased with the
            // invariant culture, so "  Hello " becomes "hello" and matches the exact greeting
            // list. The original body is kept for the AI service.
            var intent = (body?.Trim() ?? string.Empty).ToLowerInvariant();
            _logger.LogInformation("Intent '{Intent}' for user {UserId}", intent, user.Id);

            // The role lookup sits outside both try blocks, so an exception from it is not turned
            // into an apology here and reaches the caller. A missing role counts as "Student".
            var role = await _roleRepository.GetByIdAsync(user.RoleId);
            var roleName = role?.Name ?? "Student";

            try
            {
                // Greeting / blank → welcome message
                if (string.IsNullOrWhiteSpace(intent) || IsGreeting(intent) || intent == "help")
                {
                    // The role-specific welcome is returned before any role routing, so it also
                    // covers instructors.
                    return await BuildWelcomeAsync(user, roleName);
                }

                // Role-based routing
                if (roleName.Contains("Instructor", StringComparison.OrdinalIgnoreCase))
                {
                    // Any role name containing "Instructor" in any case, such as "Senior
                    // instructor", skips the keyword shortcuts. Every non-greeting message from
                    // that role goes to the AI service with the original text.
                    return await _aiService.AskAsync(user, roleName, body ?? string.Empty);
                }

                // Student data queries
                if (ContainsAny(intent, "course"))
                    return await BuildCoursesAsync(user);

                // Results first: "test results" or "which test did I fail?" asks for scores, not the test list
                if (ContainsAny(intent, "result", "score", "grade", "mark", "fail"))
                    return await BuildResultsAsync(user);

                // The keyword checks are substring tests run in a fixed order, and the first match
                // wins: "course" first, then the result words, then the test words. For example
                // "my test scores" contains "score" and gets results, while "course results"
                // contains "course" and gets the course list.
                if (ContainsAny(intent, "test", "quiz", "exam", "assessment"))
                    return await BuildTestsAsync(user);

                // "module" is reached only if no earlier keyword matched, so "module test" gets
                // the test list instead.
                if (ContainsAny(intent, "module"))
                    return await BuildModulesAsync(user);

                // Being a substring test, this also matches words such as "studying".
                if (ContainsAny(intent, "material", "study"))
                    return await BuildStudyMaterialsAsync(user);

                // Text that matches no keyword goes to the AI service with the role name. This
                // includes greetings with punctuation such as "hello!", which fail the exact
                // match.
                return await _aiService.AskAsync(user, roleName, body ?? string.Empty);
            }
            catch (Exception ex)
            {
                // Any failure inside a builder or an AI call is logged with the intent and user id
                // and replaced by a generic apology, so the sender still gets a reply.
                _logger.LogError(ex, "Error processing intent '{Intent}' for user {UserId}", intent, user.Id);
                return "Sorry, something went wrong fetching your data. Please try again.";
            }
        }

        /// <summary>
        /// The prefix is removed wherever it appears and in any case, then the result is trimmed.
        /// For example "WhatsApp:+100" becomes "+100". Spaces and dashes inside the number are left
        /// as they are.
        /// </summary>
        private static string NormalizePhone(string from)
        {
            return from
                .Replace("whatsapp:", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Trim();
        }

        /// <summary>
        /// The whole intent must equal one entry exactly, so "hi there" or "hello!" is not a
        /// greeting. Multi-word entries such as "good morning" match only with a single space
        /// between the words.
        /// </summary>
        private static bool IsGreeting(string intent) => intent is
            "hi" or "yo" or "hy" or "hello" or "start" or "hey" or "sup" or "hii" or "howzit" or
            "hola" or "molo" or "hiii" or "heya" or "hihi" or
            "morning" or "evening" or "whatsup" or "avuxeni" or
            "good morning" or "good evening" or "good afternoon" or "afternoon" or
            "what's up" or "greetings" or
            // SA languages: Zulu / Sesotho / Setswana "hello"
            "sawubona" or "dumelang";

        /// <summary>
        /// Returns true when any keyword occurs anywhere in the intent. The case-insensitive
        /// comparison is redundant for callers that pass the already lowercased intent.
        /// </summary>
        private static bool ContainsAny(string intent, params string[] keywords) =>
            keywords.Any(k => intent.Contains(k, StringComparison.OrdinalIgnoreCase));

        private async Task<string> BuildWelcomeAsync(Models.User user, string roleName)
        {
            // Get user profile for name
            var profile = await _userProfileRepository.GetByIdAsync(user.Id);
            // The name is the trimmed "First Last" when that is non-empty, so "Ana" with an empty
            // last name gives "Ana". Otherwise it falls back to DisplayName, then UserName, then
            // Email, then "there". Without a profile the chain starts at UserName.
            var name = profile != null
                ? ($"{profile.FirstName} {profile.LastName}".Trim() is { Length: > 0 } fullName
                    ? fullName
                    : !string.IsNullOrEmpty(profile.DisplayName)
                        ? profile.DisplayName
                        : user.UserName ?? user.Email ?? "there")
                : user.UserName ?? user.Email ?? "there";

            // The greeting follows the UTC clock, not the sender's local time.
            var greeting = GetTimeBasedGreeting();

            // This uses the same "Instructor" substring test as ProcessAsync, so the welcome menu
            // matches the routing the user will get.
            var isInstructor = roleName.Contains("Instructor", StringComparison.OrdinalIgnoreCase);

            if (isInstructor)
            {
                return
                    $"{greeting}, {name}! 👋\n\n" +
                    "I'm your teaching assistant. Here's what I can help you with:\n\n" +
                    "📚 *Course Management*\n" +
                    "👥 *Student Progress & Results*\n" +
                    "📝 *Tests & Assessments*\n\n" +
                    "💬 *Try asking me:*\n" +
                    "┣ _\"Which students failed the last test?\"_\n" +
                    "┣ _\"Show me materials for Physics 201\"_\n" +
                    "┣ _\"How are my students doing this week?\"_\n" +
                    "┗ _\"Summarise results for Module 3\"_\n\n" +
                    "Just type your question in plain language — I'm here to help! 🤖";
            }

            // The shortcut words in this menu correspond to the keyword checks in ProcessAsync.
            // Renaming one side without the other stops that shortcut from routing as shown.
            return
                $"{greeting}, {name}! 👋\n\n" +
                "I'm your learning assistant. Here's what you can do:\n\n" +
                "⚡ *Quick shortcuts:*\n" +
                "┣ 📚 *courses* — View your enrolled courses\n" +
                "┣ 📝 *tests* — See available tests\n" +
                "┣ 📊 *results* — Check your scores\n" +
                "┣ 📖 *modules* — Browse course modules\n" +
                "┗ 📄 *materials* — Find study materials\n\n" +
                "💬 *Or try asking me:*\n" +
                "┣ _\"What topics haven't I studied yet?\"_\n" +
                "┣ _\"When is my next test?\"_\n" +
                "┣ _\"Which test did I fail?\"_\n" +
                "┣ _\"Explain the topic of Module 2\"_\n" +
                "┗ _\"How am I doing in my courses?\"_\n\n" +
                "Type anything to get started! 🚀";
        }

        private static string GetTimeBasedGreeting()
        {
            // UTC hours 0–11 give "Good morning", 12–16 give "Good afternoon" and 17–23 give "Good
            // evening". For example 16:59 is hour 16 and gets "Good afternoon".
            return DateTime.UtcNow.Hour switch
            {
                < 12 => "Good morning",
                < 17 => "Good afternoon",
                _ => "Good evening"
            };
        }

        private static string BuildHelp() =>
            "🤔 I didn't understand that. Try one of these:\n\n" +
            "• *courses* - Your enrolled courses\n" +
            "• *tests* - Available tests\n" +
            "• *results* - Your test scores\n" +
            "• *modules* - Course modules\n" +
            "• *materials* - Study materials\n" +
            "• *help* - Show this menu";

        // ════════════════════════════════════════════════════════════════════
        // Data Builders
        // ════════════════════════════════════════════════════════════════════

        private async Task<string> BuildCoursesAsync(Models.User user)
        {
            var enrollments = await _enrollmentRepository.GetByStudentIdAsync(user.Id);
            // Only active enrollments count. A completed enrollment that is still active is listed
            // with the completed mark rather than a percentage.
            var active = enrollments.Where(e => e.IsActive).ToList();

            if (active.Count == 0)
                return "📚 You are not enrolled in any courses yet.";

            var sb = new StringBuilder("📚 *Your Courses:*\n\n");
            var index = 1;

            foreach (var enrollment in active)
            {
                var course = await _courseRepository.GetByIdAsync(enrollment.CourseId);
                // A missing course is skipped before the index is used, so the numbering stays
                // contiguous.
                if (course == null) continue;

                // F0 rounds the progress to a whole number, so 66.7 is shown as "67%".
                var status = enrollment.IsCompleted ? "✅ Completed" : $"📈 {enrollment.ProgressPercent:F0}%";
                sb.AppendLine($"{index++}. *{course.Title}*");
                sb.AppendLine($"   {status}");

                // Per-course pre-auth link so the student can open their
                // course detail directly from WhatsApp without logging in.
                var courseLink = await _linkGenerator.GenerateLinkAsync(
                    user.Id, user.ClientInformationId, course.LinkUrl, $"Course: {course.Title}");
                if (courseLink != null)
                {
                    sb.AppendLine($"   🔗 _Open course →_ {courseLink}");
                }
            }

            // TrimEnd removes the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        private async Task<string> BuildModulesAsync(Models.User user)
        {
            var enrollments = await _enrollmentRepository.GetByStudentIdAsync(user.Id);
            var active = enrollments.Where(e => e.IsActive).ToList();

            if (active.Count == 0)
                return "📖 You are not enrolled in any courses yet.";

            var sb = new StringBuilder("📖 *Modules in Your Courses:*\n\n");
            var anyContent = false;

            foreach (var enrollment in active)
            {
                var course = await _courseRepository.GetByIdAsync(enrollment.CourseId);
                if (course == null) continue;

                // Modules are filtered to active ones and sorted by SequenceOrder before the limit
                // below, so the five shown are the lowest in sequence.
                var modules = (await _moduleRepository.GetByCourseIdAsync(enrollment.CourseId))
                    .Where(m => m.IsActive)
                    .OrderBy(m => m.SequenceOrder)
                    .ToList();

                // A course with no active modules gets no header at all. The fallback message is
                // used only when every course is skipped this way or is missing.
                if (modules.Count == 0) continue;

                anyContent = true;
                // The course link is generated only for courses that have modules to list.
                var courseLink = await _linkGenerator.GenerateLinkAsync(user.Id, user.ClientInformationId, course.LinkUrl, $"Course: {course.Title}");
                sb.AppendLine(courseLink != null ? $"📚 *{course.Title}* (🔗 {courseLink})" : $"📚 *{course.Title}*");

                var index = 1;
                foreach (var module in modules.Take(5))
                {
                    sb.AppendLine($"  {index++}. {module.Title}");
                    var moduleLink = await _linkGenerator.GenerateLinkAsync(user.Id, user.ClientInformationId, module.LinkUrl, $"Module: {module.Title}");
                    if (moduleLink != null)
                    {
                        // hyperlinks restricted in WhatsApp — append URL on its own line
                        sb.AppendLine($"     🔗 _Open module →_ {moduleLink}");
                    }
                }

                // For example, eight active modules give five listed lines plus "... and 3 more".
                if (modules.Count > 5)
                    sb.AppendLine($"  ... and {modules.Count - 5} more");

                // A blank line separates courses, and the last one is trimmed off on return.
                sb.AppendLine();
            }

            return anyContent ? sb.ToString().TrimEnd() : "📖 No modules found for your enrolled courses.";
        }

        /// <summary>
        /// Walks each active enrollment, then its active modules, then their active tests, without
        /// looking up the course. Modules come in the order the repository returns them, and the
        /// number of repository and link calls grows with modules times tests.
        /// </summary>
        private async Task<string> BuildTestsAsync(Models.User user)
        {
            // All tests across all enrolled courses — no completed-module gate.
            var enrollments = await _enrollmentRepository.GetByStudentIdAsync(user.Id);
            var active = enrollments.Where(e => e.IsActive).ToList();

            if (active.Count == 0)
                return "📝 You are not enrolled in any courses yet.";

            var sb = new StringBuilder("📝 *Available Tests:*\n\n");
            var any = false;

            foreach (var enrollment in active)
            {
                var modules = (await _moduleRepository.GetByCourseIdAsync(enrollment.CourseId)).Where(m => m.IsActive);

                foreach (var module in modules)
                {
                    var tests = (await _testRepository.GetByModuleIdAsync(module.Id)).Where(t => t.IsActive).ToList();

                    foreach (var test in tests)
                    {
                        any = true;
                        // Tests outside their date window are still listed, just with the red
                        // marker.
                        var availability = IsTestAvailable(test) ? "🟢" : "🔴";
                        // A duration of 45 is shown as "45min", and a missing duration as "No
                        // limit".
                        var duration = test.DurationMinutes.HasValue ? $"{test.DurationMinutes}min" : "No limit";

                        sb.AppendLine($"{availability} *{test.Title}*");
                        // The module link is generated once per test, so a module with three tests
                        // causes three calls for the same module.
                        var moduleLink = await _linkGenerator.GenerateLinkAsync(user.Id, user.ClientInformationId, module.LinkUrl, $"Module: {module.Title}");
                        sb.AppendLine(moduleLink != null ? $"   Module: {module.Title} (🔗 {moduleLink})" : $"   Module: {module.Title}");
                        sb.AppendLine($"   Marks: {test.TotalMarks} | {duration}");

                        var testLink = await _linkGenerator.GenerateLinkAsync(user.Id, user.ClientInformationId, test.LinkUrl, $"Test: {test.Title}");
                        if (testLink != null)
                        {
                            sb.AppendLine($"   🔗 _Take test →_ {testLink}");
                        }

                        sb.AppendLine();
                    }
                }
            }

            return any ? sb.ToString().TrimEnd() : "📝 No tests found for your enrolled courses.";
        }

        private async Task<string> BuildResultsAsync(Models.User user)
        {
            var attempts = await _testAttemptRepository.GetByStudentIdAsync(user.Id);
            // An attempt counts as completed when its Status is exactly "Completed" (an ordinal,
            // case-sensitive comparison) or when a Score is recorded. Only the ten newest by
            // AttemptDate are kept, and older attempts are not mentioned.
            var completed = attempts
                .Where(a => a.Status == "Completed" || a.Score.HasValue)
                .OrderByDescending(a => a.AttemptDate)
                .Take(10)
                .ToList();

            if (completed.Count == 0)
                return "📊 You have no completed test attempts yet.";

            var sb = new StringBuilder("📊 *Your Test Results:*\n\n");

            foreach (var attempt in completed)
            {
                var test = await _testRepository.GetByIdAsync(attempt.TestId);
                var testTitle = test?.Title ?? "Unknown Test";
                // The displayed score comes from ScorePercent, not Score, with one decimal, so
                // 72.46 becomes "72.5%". An attempt selected only by its Score but lacking
                // ScorePercent shows a dash.
                var score = attempt.ScorePercent.HasValue
                    ? $"{attempt.ScorePercent:F1}%"
                    : "—";
                // The outcome comes from IsPassed alone, independent of whether a score is shown.
                var outcome = attempt.IsPassed ? "✅ Passed" : "❌ Failed";

                // The test link is attempted only when the test record was found. Otherwise the
                // title reads "Unknown Test" with no link.
                if (test != null)
                {
                    var testLink = await _linkGenerator.GenerateLinkAsync(user.Id, user.ClientInformationId, test.LinkUrl, $"Test: {testTitle}");
                    sb.AppendLine(testLink != null ? $"*{testTitle}* (🔗 {testLink})" : $"*{testTitle}*");
                }
                else
                {
                    sb.AppendLine($"*{testTitle}*");
                }

                sb.AppendLine($"   Score: {score} | {outcome}");
                // The date shows the day, the abbreviated month and a four-digit year, with the
                // month name taken from the current culture.
                sb.AppendLine($"   Date: {attempt.AttemptDate:dd MMM yyyy}");
                // The review link uses the attempt's own URL, so it is attempted even when the
                // test record is missing.
                var reviewLink = await _linkGenerator.GenerateLinkAsync(user.Id, user.ClientInformationId, attempt.LinkUrl, $"Result: {testTitle}");
                if (reviewLink != null)
                {
                    sb.AppendLine($"   🔗 _View result →_ {reviewLink}");
                }
                sb.AppendLine();
            }

            return sb.ToString().TrimEnd();
        }

        private async Task<string> BuildStudyMaterialsAsync(Models.User user)
        {
            var enrollments = await _enrollmentRepository.GetByStudentIdAsync(user.Id);
            var active = enrollments.Where(e => e.IsActive).ToList();

            if (active.Count == 0)
                return "📄 You are not enrolled in any courses yet.";

            var sb = new StringBuilder("📄 *Study Materials:*\n\n");
            var anyContent = false;

            // Only courses that are found are shown. Headers are written per module, not per
            // course.
            foreach (var enrollment in active)
            {
                var course = await _courseRepository.GetByIdAsync(enrollment.CourseId);
                if (course == null) continue;

                var modules = (await _moduleRepository.GetByCourseIdAsync(enrollment.CourseId)).Where(m => m.IsActive).ToList();

                foreach (var module in modules)
                {
                    // Take(5) is applied after ordering by SequenceOrder. Unlike the modules list,
                    // no count of the remaining materials is shown.
                    var materials = (await _studyMaterialRepository.GetByModuleIdAsync(module.Id))
                        .Where(m => m.IsActive)
                        .OrderBy(m => m.SequenceOrder)
                        .Take(5)
                        .ToList();

                    // A module without active materials produces no header. The fallback message
                    // is used only if no module anywhere had materials.
                    if (materials.Count == 0) continue;

                    anyContent = true;

                    // Header: Course › Module, with hyperlinks when available.
                    var courseLink = await _linkGenerator.GenerateLinkAsync(user.Id, user.ClientInformationId, course.LinkUrl, $"Course: {course.Title}");
                    var moduleLink = await _linkGenerator.GenerateLinkAsync(user.Id, user.ClientInformationId, module.LinkUrl, $"Module: {module.Title}");
                    var headerCore = $"📚 *{course.Title}* › {module.Title}";
                    var links = new List<string>();
                    if (courseLink != null) links.Add($"📚 {courseLink}");
                    if (moduleLink != null) links.Add($"📖 {moduleLink}");
                    sb.AppendLine(headerCore);
                    // The link line is written only when at least one link exists, with the links
                    // joined by " | ".
                    if (links.Count > 0) sb.AppendLine($"  {string.Join(" | ", links)}");

                    var index = 1;
                    foreach (var material in materials)
                    {
                        // MaterialType is shown as it is, in brackets after the title.
                        sb.AppendLine($"  {index++}. {material.Title} [{material.MaterialType}]");
                        var matLink = await _linkGenerator.GenerateLinkAsync(user.Id, user.ClientInformationId, material.LinkUrl, $"Material: {material.Title}");
                        if (matLink != null)
                        {
                            // hyperlinks restricted in WhatsApp — append URL on its own line
                            sb.AppendLine($"     🔗 _Open material →_ {matLink}");
                        }
                    }
                    sb.AppendLine();
                }
            }

            return anyContent ? sb.ToString().TrimEnd() : "📄 No study materials found for your enrolled courses.";
        }

        /// <summary>
        /// Both bounds are inclusive: a current time equal to StartDate or EndDate counts as
        /// available. A missing date leaves that side open, so a test with neither date is always
        /// available.
        /// </summary>
        private static bool IsTestAvailable(Models.Test test)
        {
            var now = DateTime.UtcNow;
            if (test.StartDate.HasValue && now < test.StartDate.Value) return false;
            if (test.EndDate.HasValue && now > test.EndDate.Value) return false;
            return true;
        }
    }
}
