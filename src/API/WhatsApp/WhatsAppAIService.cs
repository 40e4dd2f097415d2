/*
 * Answers a WhatsApp user's question about their courses by turning repository data into a
 * plain-text summary and sending it, with the question, to the configured language-model provider.
 * AskAsync chooses the instructor or student context builder from the role name. CallAIAsync then
 * chooses Claude or OpenAI from WhatsAppAIOptions.Provider, and both provider calls share
 * BuildPrompt. The context builders cap how many courses, modules, materials, tests and students
 * they list, so the prompt stays short. Exceptions raised while building context or calling the
 * provider, including non-success HTTP statuses, are caught in AskAsync and replaced with a fixed
 * apology text.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using DataLayer.Interfaces;
using API.Configuration;
using Microsoft.Extensions.Options;

namespace API.WhatsApp
{
    public sealed class WhatsAppAIService : IWhatsAppAIService
    {
        private readonly IInstructorRepository _instructorRepository;
        private readonly ICourseRepository _courseRepository;
        private readonly IModuleRepository _moduleRepository;
        private readonly IStudyMaterialRepository _studyMaterialRepository;
        private readonly IEnrollmentRepository _enrollmentRepository;
        private readonly ITestAttemptRepository _testAttemptRepository;
        private readonly ITestRepository _testRepository;
        private readonly IUserRepository _userRepository;
        private readonly IUserProfileRepository _userProfileRepository;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly OpenAIOptions _openAiOptions;
        private readonly ClaudeOptions _claudeOptions;
        private readonly WhatsAppAIOptions _aiOptions;
        private readonly ILogger<WhatsAppAIService> _logger;

        public WhatsAppAIService(
            IInstructorRepository instructorRepository,
            ICourseRepository courseRepository,
            IModuleRepository moduleRepository,
            IStudyMaterialRepository studyMaterialRepository,
            IEnrollmentRepository enrollmentRepository,
            ITestAttemptRepository testAttemptRepository,
            ITestRepository testRepository,
            IUserRepository userRepository,
            IUserProfileRepository userProfileRepository,
            IHttpClientFactory httpClientFactory,
            IOptions<OpenAIOptions> openAiOptions,
            IOptions<ClaudeOptions> claudeOptions,
            IOptions<WhatsAppAIOptions> aiOptions,
            ILogger<WhatsAppAIService> logger)
        {
            _instructorRepository = instructorRepository;
            _courseRepository = courseRepository;
            _moduleRepository = moduleRepository;
            _studyMaterialRepository = studyMaterialRepository;
            _enrollmentRepository = enrollmentRepository;
            _testAttemptRepository = testAttemptRepository;
            _testRepository = testRepository;
            _userRepository = userRepository;
            _userProfileRepository = userProfileRepository;
            _httpClientFactory = httpClientFactory;
            // Value is read once here, so this instance keeps the option values it was built with.
            _openAiOptions = openAiOptions.Value;
            _claudeOptions = claudeOptions.Value;
            _aiOptions = aiOptions.Value;
            _logger = logger;
        }

        /// <summary>
        /// The returned string is either the model's text, a parse-failure message from the
        /// provider method, or the apology from the catch block.
        /// </summary>
        public async Task<string> AskAsync(Models.User user, string roleName, string query)
        {
            try
            {
                // The user's full query text goes into the log at Information level.
                _logger.LogInformation(
                    "AI query from {UserId} ({Role}) via {Provider}: {Query}",
                    user.Id, roleName, _aiOptions.Provider, query);

                // A case-insensitive substring match, so any role name containing "instructor"
                // gets instructor data. Every other role, including an empty string, gets student
                // data.
                var context = roleName.Contains("instructor", StringComparison.OrdinalIgnoreCase)
                    ? await BuildInstructorContextAsync(user)
                    : await BuildStudentContextAsync(user);

                return await CallAIAsync(roleName, context, query);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AI query failed for user {UserId}", user.Id);
                return "🤖 Sorry, the AI assistant is unavailable right now. Please try again later.";
            }
        }

        #region Context Builders

        /// <summary>
        /// Lists up to 5 active enrollments in repository order. For each course it adds up to 5
        /// active modules by SequenceOrder, their active materials and the latest scored attempt on
        /// each active test. For example, 5 modules with 3 materials each collect 15 entries, but
        /// only the first 6 are printed.
        /// </summary>
        private async Task<string> BuildStudentContextAsync(Models.User user)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Student: {await GetFullNameAsync(user)}");

            var enrollments = (await _enrollmentRepository.GetByStudentIdAsync(user.Id))
                .Where(e => e.IsActive)
                .Take(5)
                .ToList();

            // Returning early here skips loading test attempts when there are no active
            // enrollments.
            if (enrollments.Count == 0)
            {
                sb.AppendLine("No enrolled courses.");
                return sb.ToString();
            }

            // Attempts are loaded once for all courses. Unscored attempts are dropped, so they
            // never count as the latest result.
            var attempts = (await _testAttemptRepository.GetByStudentIdAsync(user.Id))
                .Where(a => a.Score.HasValue).ToList();

            sb.AppendLine("Enrolled Courses:");
            int courseIndex = 1;
            foreach (var en in enrollments)
            {
                var course = await _courseRepository.GetByIdAsync(en.CourseId);
                // A missing course is skipped without using up a number, because courseIndex only
                // advances when a line is written.
                if (course is null) continue;

                // F0 rounds the percentage to a whole number, so a progress of 66.7 prints as
                // "67%".
                sb.AppendLine($"{courseIndex++}. {course.Title} — Progress: {en.ProgressPercent:F0}%{(en.IsCompleted ? " (Completed)" : "")}");

                var modules = (await _moduleRepository.GetByCourseIdAsync(course.Id))
                    .Where(m => m.IsActive).OrderBy(m => m.SequenceOrder).Take(5).ToList();

                if (modules.Any())
                    sb.AppendLine($"   Modules: {string.Join(", ", modules.Select(m => m.Title))}");

                var materialsList = new List<string>();
                var testResults = new List<string>();

                foreach (var mod in modules)
                {
                    var mats = (await _studyMaterialRepository.GetByModuleIdAsync(mod.Id))
                        .Where(m => m.IsActive).Take(3);
                    materialsList.AddRange(mats.Select(m => $"{m.Title} [{m.MaterialType}]"));

                    var tests = (await _testRepository.GetByModuleIdAsync(mod.Id))
                        .Where(t => t.IsActive).ToList();

                    foreach (var test in tests)
                    {
                        // Picks the newest attempt by AttemptDate. A test with no scored attempt
                        // adds nothing to the results.
                        var attempt = attempts
                            .Where(a => a.TestId == test.Id)
                            .OrderByDescending(a => a.AttemptDate)
                            .FirstOrDefault();
                        if (attempt != null)
                            testResults.Add($"{test.Title}: {attempt.ScorePercent:F0}% ({(attempt.IsPassed ? "Passed" : "Failed")})");
                    }
                }

                if (materialsList.Any())
                    sb.AppendLine($"   Study Materials: {string.Join(", ", materialsList.Take(6))}");

                // Results are collected for every active test, but at most 5 are printed per
                // course.
                if (testResults.Any())
                    sb.AppendLine($"   Test Results: {string.Join(", ", testResults.Take(5))}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// One user can map to several instructor records. Each record adds up to 5 active courses,
        /// and the numbering continues across records.
        /// </summary>
        private async Task<string> BuildInstructorContextAsync(Models.User user)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Instructor: {await GetFullNameAsync(user)}");

            var instructors = (await _instructorRepository.GetByUserIdAsync(user.Id)).ToList();
            if (instructors.Count == 0) { sb.AppendLine("No instructor profile found."); return sb.ToString(); }

            sb.AppendLine("Your Courses:");
            int courseIndex = 1;
            foreach (var inst in instructors)
            {
                var courses = (await _courseRepository.GetByInstructorIdAsync(inst.Id))
                    .Where(c => c.IsActive).Take(5).ToList();

                foreach (var course in courses)
                {
                    var enrollments = (await _enrollmentRepository.GetByCourseIdAsync(course.Id))
                        .Where(e => e.IsActive).ToList();

                    sb.AppendLine($"{courseIndex++}. {course.Title} ({enrollments.Count} students)");

                    // The full module list is kept so that test IDs can be gathered from every
                    // module, not just the 5 shown.
                    var courseModules = (await _moduleRepository.GetByCourseIdAsync(course.Id)).ToList();
                    // Unlike the student path, modules here keep repository order and are not
                    // sorted by SequenceOrder.
                    var modules = courseModules.Where(m => m.IsActive).Take(5).ToList();

                    var matList = new List<string>();

                    foreach (var mod in modules)
                    {
                        var mats = (await _studyMaterialRepository.GetByModuleIdAsync(mod.Id))
                            .Where(m => m.IsActive).Take(3);
                        matList.AddRange(mats.Select(m => $"{m.Title} [{m.MaterialType}]"));
                    }

                    if (matList.Any()) sb.AppendLine($"   Study Materials: {string.Join(", ", matList.Take(8))}");

                    // The tests of every module of the course, shown or not, for each student's last test
                    var courseTestIds = new List<Guid>();
                    // Tests are collected without an IsActive filter, so attempts on inactive
                    // tests can still count as a student's last test.
                    foreach (var mod in courseModules)
                        courseTestIds.AddRange((await _testRepository.GetByModuleIdAsync(mod.Id)).Select(t => t.Id));

                    if (enrollments.Any())
                    {
                        sb.AppendLine("   Students:");
                        foreach (var en in enrollments.Take(10))
                        {
                            var student = await _userRepository.GetByIdAsync(en.StudentId);
                            if (student is null) continue;

                            // Each student's attempts are loaded once per course, so a student
                            // enrolled in two of these courses is queried twice.
                            var lastAttempt = (await _testAttemptRepository.GetByStudentIdAsync(en.StudentId))
                                .Where(a => a.Score.HasValue && courseTestIds.Contains(a.TestId)).OrderByDescending(a => a.AttemptDate).FirstOrDefault();

                            var testInfo = lastAttempt is null ? "No test attempts"
                                : $"Last test: {lastAttempt.ScorePercent:F0}% ({(lastAttempt.IsPassed ? "Passed" : "Failed")})";

                            sb.AppendLine($"   - {await GetFullNameAsync(student)}: Progress {en.ProgressPercent:F0}%, {testInfo}");
                        }
                        // With 14 active enrollments, 10 are examined and "... and 4 more
                        // students" is added. Enrollments whose user is missing still use one of
                        // the 10 slots.
                        if (enrollments.Count > 10) sb.AppendLine($"   - ... and {enrollments.Count - 10} more students");
                    }
                }
            }

            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// Resolves a display name in this order: profile first and last name, then DisplayName,
        /// then UserName, then Email, then "Unknown".
        /// </summary>
        private async Task<string> GetFullNameAsync(Models.User user)
        {
            var profile = await _userProfileRepository.GetByIdAsync(user.Id);
            if (profile is not null)
            {
                // Trim removes the joining space when one part is empty, so an empty last name
                // gives just the first name. If both parts are empty the result is "", and the
                // code moves on to DisplayName.
                var name = $"{profile.FirstName} {profile.LastName}".Trim();
                if (!string.IsNullOrEmpty(name)) return name;
                if (!string.IsNullOrEmpty(profile.DisplayName)) return profile.DisplayName;
            }
            return user.UserName ?? user.Email ?? "Unknown";
        }

        /// <summary>
        /// Only a case-insensitive "Claude" selects Claude. Any other provider value, including a
        /// misspelling, goes to OpenAI.
        /// </summary>
        private Task<string> CallAIAsync(string roleName, string context, string query)
        {
            return _aiOptions.Provider.Equals("Claude", StringComparison.OrdinalIgnoreCase)
                ? CallClaudeAsync(roleName, context, query)
                : CallOpenAIAsync(roleName, context, query);
        }

        private async Task<string> CallOpenAIAsync(string roleName, string context, string query)
        {
            var prompt = BuildPrompt(roleName, context, query);

            // Sends the whole prompt as a single input string. Setting store to false asks the
            // service not to keep the response.
            var requestBody = new { model = _openAiOptions.Model, input = prompt, max_output_tokens = _openAiOptions.MaxTokens, store = false };
            var json = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");

            var client = _httpClientFactory.CreateClient("openai");
            var response = await client.PostAsync(_openAiOptions.ApiUrl, json);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError("OpenAI error: {Status} — {Error}", response.StatusCode, error);
                // This exception reaches AskAsync's catch, which turns it into the apology. The
                // error body is logged first so the cause can still be found.
                throw new HttpRequestException($"OpenAI API returned {response.StatusCode}");
            }

            var responseBody = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(responseBody);

            // Walks the output items and skips any that are not of type "message". It returns the
            // first content block that has a text property. If output is not an array,
            // EnumerateArray throws, and AskAsync catches the exception.
            if (doc.RootElement.TryGetProperty("output", out var outputArr))
            {
                foreach (var msg in outputArr.EnumerateArray())
                {
                    if (msg.TryGetProperty("type", out var type) && type.GetString() == "message" &&
                        msg.TryGetProperty("content", out var content))
                    {
                        foreach (var block in content.EnumerateArray())
                        {
                            if (block.TryGetProperty("text", out var text))
                                return text.GetString() ?? "No response generated.";
                        }
                    }
                }
            }

            // Reached when the call succeeded but no text block was found, which gives a different
            // message from the one for a failed call.
            _logger.LogWarning("Could not parse OpenAI response");
            return "🤖 I couldn't generate a response right now. Please try again.";
        }

        private async Task<string> CallClaudeAsync(string roleName, string context, string query)
        {
            var prompt = BuildPrompt(roleName, context, query);

            // The prompt goes in as one user message with no separate system field, so the
            // instructions and data share that message.
            var requestBody = new { model = _claudeOptions.Model, max_tokens = _claudeOptions.MaxTokens, messages = new[] { new { role = "user", content = prompt } } };
            var json = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");

            var client = _httpClientFactory.CreateClient("claude");
            var response = await client.PostAsync(_claudeOptions.ApiUrl, json);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError("Claude error: {Status} — {Error}", response.StatusCode, error);
                // As with OpenAI, the body is logged and the exception is left for AskAsync to
                // catch.
                throw new HttpRequestException($"Claude API returned {response.StatusCode}");
            }

            var responseBody = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(responseBody);

            // Returns the first content block whose type is "text" and skips blocks of any other
            // type.
            if (doc.RootElement.TryGetProperty("content", out var contentArr))
            {
                foreach (var block in contentArr.EnumerateArray())
                {
                    if (block.TryGetProperty("type", out var type) && type.GetString() == "text" &&
                        block.TryGetProperty("text", out var text))
                        return text.GetString() ?? "No response generated.";
                }
            }

            _logger.LogWarning("Could not parse Claude response");
            return "🤖 I couldn't generate a response right now. Please try again.";
        }

        /// <summary>
        /// Puts the fixed rules first, then the upper-cased role as a header, so "student" becomes
        /// "[STUDENT DATA]", then the context and the query exactly as the user wrote it.
        /// </summary>
        private static string BuildPrompt(string roleName, string context, string query) =>
            $"You are an AI assistant embedded in a WhatsApp educational platform.\nAnswer ONLY using the data provided below. Keep the response under 200 words — this is WhatsApp.\nIf the answer is not in the provided data, say so clearly.\nUse plain text. Minimal formatting.\n\n[{roleName.ToUpperInvariant()} DATA]\n{context}\n\nQuestion: {query}";
    }
}
