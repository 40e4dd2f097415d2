using DataLayer.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models;
using System.Text.Json;

namespace API.Controllers
{
    // ═════════════════════════════════════════════════════════════
    // AssessmentAnswerController.cs
    //
    // KEY DESIGN DECISIONS:
    //
    // 1. Single POST endpoint handles both create AND update
    //    (upsert) so the frontend never needs to know whether an
    //    answer row already exists. The FE just calls POST every
    //    time the student moves to the next question.
    //
    // 2. Server-side marking. Before saving the raw answer,
    //    we read the answers table to mark IsCorrect and
    //    MarksObtained. This means the DB always has a correct
    //    marks value — you don't have to trust the FE calculation.
    //
    // 3. GetByAttemptAndQuestion is the primary GET for the FE
    //    so it can load a saved answer when returning to a
    //    previously answered question.
    // ═════════════════════════════════════════════════════════════

    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    [Produces("application/json")]
    public class AssessmentAnswerController : ControllerBase
    {
        private readonly IAssessmentAnswerRepository _repository;
        private readonly IAnswerRepository _answerRepository;
        private readonly IQuestionRepository _questionRepository;
        private readonly ILogger<AssessmentAnswerController> _logger;

        public AssessmentAnswerController(
            IAssessmentAnswerRepository repository,
            IAnswerRepository answerRepository,
            IQuestionRepository questionRepository,
            ILogger<AssessmentAnswerController> logger)
        {
            _repository = repository;
            _answerRepository = answerRepository;
            _questionRepository = questionRepository;
            _logger = logger;
        }

        // ── GET api/AssessmentAnswer ──────────────────────────────
        // Returns all answers across all attempts.
        // Use GetByAttempt or GetByAttemptAndQuestion for targeted queries.
        [HttpGet]
        [Authorize(Roles = "Admin,Instructor")]
        [ProducesResponseType(typeof(IEnumerable<AssessmentAnswer>), 200)]
        public async Task<IActionResult> GetAll()
        {
            var answers = await _repository.GetAllAsync();
            return Ok(answers);
        }

        // ── GET api/AssessmentAnswer/{id} ─────────────────────────
        [HttpGet("{id:guid}")]
        [ProducesResponseType(typeof(AssessmentAnswer), 200)]
        [ProducesResponseType(404)]
        public async Task<IActionResult> GetById(Guid id)
        {
            var answer = await _repository.GetByIdAsync(id);
            if (answer == null)
                return NotFound(new { message = $"AssessmentAnswer {id} not found." });

            return Ok(answer);
        }

        // ── GET api/AssessmentAnswer/attempt/{testAttemptId} ──────
        // All answers for a given attempt.
        [HttpGet("attempt/{testAttemptId:guid}")]
        [ProducesResponseType(typeof(IEnumerable<AssessmentAnswer>), 200)]
        public async Task<IActionResult> GetByAttemptId(Guid testAttemptId)
        {
            var answers = await _repository.GetByAttemptIdAsync(testAttemptId);
            return Ok(answers);
        }

        // ── GET api/AssessmentAnswer/attempt/{testAttemptId}/type/{questionType} ─
        // All answers of a given type for a given attempt.
        [HttpGet("attempt/{testAttemptId:guid}/type/{questionType}")]
        [ProducesResponseType(typeof(IEnumerable<AssessmentAnswer>), 200)]
        public async Task<IActionResult> GetByAttemptAndType(Guid testAttemptId,string questionType)
        {
            var answers = await _repository.GetByAttemptAndTypeAsync(testAttemptId, questionType);
            return Ok(answers);
        }

        // ── GET api/AssessmentAnswer/attempt/{testAttemptId}/question/{questionId} ─
        // The key FE endpoint — retrieve a saved answer for a specific
        // question in a specific attempt.
        [HttpGet("attempt/{testAttemptId:guid}/question/{questionId:guid}")]
        [ProducesResponseType(typeof(AssessmentAnswer), 200)]
        [ProducesResponseType(404)]
        public async Task<IActionResult> GetByAttemptAndQuestion(Guid testAttemptId, Guid questionId)
        {
            var answer = await _repository.GetByAttemptAndQuestionAsync(testAttemptId, questionId);
            if (answer == null)
                return NotFound(new { message = $"No answer found for attempt {testAttemptId} / question {questionId}." });

            return Ok(answer);
        }

        // ── POST api/AssessmentAnswer ─────────────────────────────
        // Upsert: creates the answer if it doesn't exist,
        // updates it if it already exists (student changed their answer).
        //
        // Also performs server-side marking against the ANSWERS table
        // for all gradeable types (TrueFalse, MultipleChoice,
        // MultipleAnswer, Matching, FillInBlank).
        //
        // The FE calls this on every next() navigation to ensure
        // the DB always holds the student's latest answer.
        //
        // REQUEST BODY:
        // {
        //     "testAttemptId": "11111111-1111-1111-1111-111111111111",
        //     "questionId": "22222222-2222-2222-2222-222222222222",
        //     "questionType": "MultipleChoice",
        //     "answerText": "33333333-3333-3333-3333-333333333333",
        //     "answeredAt": "2026-04-03T02:52:55.2149523Z",
        //     "timeSpentSeconds": 0
        // }
        [HttpPost]
        [ProducesResponseType(typeof(AssessmentAnswer), 201)]
        [ProducesResponseType(400)]
        [ProducesResponseType(422)]
        public async Task<IActionResult> Upsert([FromBody] AssessmentAnswer answer)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            try
            {
                var existing = await _repository.GetByAttemptAndQuestionAsync(
                    answer.TestAttemptId, answer.QuestionId);

                if (existing != null)
                {
                    // A row with GradedBy set has been graded by an instructor, so automatic
                    // marking is skipped and the stored IsCorrect, MarksObtained and feedback stay
                    // as the instructor left them, even though the answer text below is replaced.
                    bool manuallyGraded = existing.GradedBy != null;

                    existing.AnswerText = answer.AnswerText;
                    // QuestionType comes from the request body and picks the marking branch, so a
                    // changed type on a later post re-marks the answer under the new rules.
                    existing.QuestionType = answer.QuestionType;
                    existing.AnsweredAt = answer.AnsweredAt;
                    existing.TimeSpentSeconds = answer.TimeSpentSeconds;
                    existing.UpdatedAt = DateTime.UtcNow;

                    // Marking runs before UpdateAsync so the saved row already carries the
                    // verdict. If MarkFromAnswerTable returns early, nothing here clears the
                    // earlier IsCorrect and MarksObtained, so the previous marks stay.
                    if (!manuallyGraded)
                        await MarkFromAnswerTable(existing);

                    var updated = await _repository.UpdateAsync(existing);
                    _logger.LogInformation("AssessmentAnswer updated — attempt {AttemptId} / question {QuestionId}, IsCorrect={IsCorrect}, Marks={Marks}",
                        existing.TestAttemptId, existing.QuestionId,
                        updated?.IsCorrect, updated?.MarksObtained);

                    // An update answers 200 with the saved row. Only a new row gets 201 with a
                    // Location header.
                    return Ok(updated);
                }
                else
                {
                    answer.CreatedAt = DateTime.UtcNow;
                    answer.UpdatedAt = DateTime.UtcNow;
                    answer.IsCorrect = null;        // marks come from the server, never the body
                    answer.MarksObtained = null;

                    // For essay, short-answer, coding and unrecognised types, or when the question
                    // or its Answers rows are missing, IsCorrect and MarksObtained are saved as
                    // null.
                    await MarkFromAnswerTable(answer);

                    var saved = await _repository.AddAsync(answer);
                    _logger.LogInformation("AssessmentAnswer created ID={Id}, IsCorrect={IsCorrect}, Marks={Marks}",
                        saved?.Id, saved?.IsCorrect, saved?.MarksObtained);

                    // saved! assumes AddAsync returns the stored entity. Its Id builds the
                    // Location link to GetById.
                    return CreatedAtAction(nameof(GetById), new { id = saved!.Id }, saved);
                }
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateException ex)
            {
                // Foreign-key violations are told apart only by the provider's inner message text.
                // A null inner exception yields an empty string, which matches neither check and
                // falls through to 500.
                var msg = ex.InnerException?.Message ?? string.Empty;

                // The attempt check runs first, so a message that matches both tests is reported
                // as a missing attempt. Contains is ordinal and case-sensitive, so the lowercase
                // table names must match the provider's wording exactly.
                if (msg.Contains("FK_AssessmentAnswers_TestAttempts") ||
                    msg.Contains("testattempts"))
                    return UnprocessableEntity(
                        new { message = $"TestAttemptId '{answer.TestAttemptId}' does not exist." });

                if (msg.Contains("FK_AssessmentAnswers_Questions") ||
                    msg.Contains("questions"))
                    return UnprocessableEntity(
                        new { message = $"QuestionId '{answer.QuestionId}' does not exist." });

                _logger.LogError(ex, "Database error upserting AssessmentAnswer");
                return StatusCode(500, new { message = "A database error occurred.", detail = msg });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error upserting AssessmentAnswer");
                return StatusCode(500, new { message = "An error occurred.", detail = ex.Message });
            }
        }

        // ── DELETE api/AssessmentAnswer/{id} ──────────────────────
        [HttpDelete("{id:guid}")]
        [ProducesResponseType(204)]
        [ProducesResponseType(404)]
        public async Task<IActionResult> Delete(Guid id)
        {
            var deleted = await _repository.DeleteAsync(id);
            if (!deleted)
                return NotFound(new { message = $"AssessmentAnswer {id} not found." });

            return NoContent();
        }

        // ── Marking Engine ────────────────────────────────────────
        //
        // Reads the predefined answers for the question from the
        // Answers table and compare the student's submitted answer.
        //
        // WHY READ FROM THE ANSWERS TABLE (not just the question's AnswerText):
        // The Answers table is where correct answers live for structured
        // question types (TrueFalse, MultipleChoice, MultipleAnswer,
        // Matching). By reading from there instead of the question's
        // AnswerText column, we always use the authoritative option set.
        //
        // IT STILL DOES NOT MARK essay/shortanswer/codingsnippet types,
        // for these types, instructor has to manually assign marks.
        //
        // PARTIAL CREDIT FOR MULTIPLE ANSWER QUESTIONS :
        //   awardedMarks = totalMarks × (correctSelected - wrongSelected) / totalCorrectOptions
        //   Minimum score is 0 (never negative).
        //   If AllowPartialCredit = false: all-or-nothing.
        private async Task MarkFromAnswerTable(AssessmentAnswer answer)
        {
            // 1) fetch the parent question to get its total marks
            var question = await _questionRepository.GetByIdAsync(answer.QuestionId);
            // If the question is not found, the answer is saved unmarked. The later insert or
            // update may still fail on the foreign key and be turned into a 422.
            if (question == null) return;

            // 2) read the predefined answers from the Answers table
            var predefined = (await _answerRepository.GetByQuestionIdAsync(answer.QuestionId)).ToList();
            if (!predefined.Any()) return;   // unmarkable - leave IsCorrect null

            // 3) compare the student's answer to the predefined answers to determine if correct or not, and how many marks to assign.
            MarkResult? result = answer.QuestionType switch
            {
                "TrueFalse" => MarkTrueFalse(answer.AnswerText, predefined, question.Marks),
                "MultipleChoice" => MarkMultipleChoice(answer.AnswerText, predefined, question.Marks),
                "MultipleAnswer" => MarkMultipleAnswer(answer.AnswerText, predefined, question.Marks, question.AllowPartialCredit),
                "Matching" => MarkMatching(answer.AnswerText, predefined, question.Marks),
                "FillInBlank" => MarkTextAnswer(answer.AnswerText, predefined, question.Marks),
                _ => null   // essay, short answer, codingsnippet → manual grading
            };

            // The switch matches exact, case-sensitive type names. "truefalse" falls to the null
            // branch and is left for manual grading.
            if (result == null) return;

            // 4) Overwrite the FE-submitted values with the server's verdict
            answer.IsCorrect = result.IsCorrect;
            answer.MarksObtained = result.MarksObtained;
            // GradedAt is set but GradedBy is not, so an auto-marked row still counts as not
            // manually graded and is re-marked on every later post.
            answer.GradedAt = DateTime.UtcNow;
            // Overwrites any InstructorFeedback with the automatic feedback, or with null when the
            // answer is right.
            answer.InstructorFeedback = result.Feedback;

            _logger.LogInformation(
                "Marked {Type} question {QuestionId}: IsCorrect={IsCorrect}, Marks={Marks}/{Total}",
                answer.QuestionType, answer.QuestionId,
                result.IsCorrect, result.MarksObtained, question.Marks);
        }

        // ── TrueFalse ────────────────────
        private static MarkResult MarkTrueFalse(
            string? studentText,
            List<Answer> predefined,
            int totalMarks)
        {
            // Find the correct (IsCorrect = true) option from the Answers table
            var correct = predefined.FirstOrDefault(a => a.IsCorrect);
            if (correct == null) return new MarkResult(false, 0, null);

            // True/false is marked by comparing text, trimmed and case-insensitive, so " TRUE "
            // matches "True". Only the first row flagged IsCorrect is used.
            bool isCorrect = string.Equals(
                studentText?.Trim(),
                correct.AnswerText?.Trim(),
                StringComparison.OrdinalIgnoreCase);

            return new MarkResult(
                IsCorrect: isCorrect,
                MarksObtained: isCorrect ? totalMarks : 0,
                Feedback: isCorrect ? null :
                    $"Correct answer: {correct.AnswerText}. {correct.Explanation}".TrimEnd('.'));
        }

        // ── MultipleChoice ───────────────
        private static MarkResult MarkMultipleChoice(
            string? studentText,
            List<Answer> predefined,
            int totalMarks)
        {
            var correct = predefined.FirstOrDefault(a => a.IsCorrect);
            if (correct == null) return new MarkResult(false, 0, null);

            // The student sends their selected answer's Answer.Id (Guid string)
            bool isCorrect = Guid.TryParse(studentText?.Trim(), out var submittedId)
                             && submittedId == correct.Id;

            return new MarkResult(
                IsCorrect: isCorrect,
                MarksObtained: isCorrect ? totalMarks : 0,
                Feedback: isCorrect ? null :
                    $"Correct answer: {correct.AnswerText}. {correct.Explanation}".TrimEnd('.'));
        }

        // ── Multiple Answer ──────────────
        private static MarkResult MarkMultipleAnswer(
            string? studentText,
            List<Answer> predefined,
            int totalMarks,
            bool allowPartialCredit)
        {
            // The set of correct answer IDs
            var correctIds = predefined
                .Where(a => a.IsCorrect)
                .Select(a => a.Id)
                .ToHashSet();

            // With no correct options there is nothing to match, and this also keeps the division
            // below from dividing by zero.
            if (!correctIds.Any())
                return new MarkResult(false, 0, null);

            // Student's selected answer IDs (comma-separated GUIDs)
            var submittedIds = ParseGuids(studentText);

            // Both sides are sets, so order and repeated Ids in the submission make no difference.
            // Unparseable entries were already dropped by ParseGuids.
            bool isCorrect = submittedIds.SetEquals(correctIds);

            if (isCorrect)
                return new MarkResult(true, totalMarks, null);

            // Award partial credit if enabled
            // Formula: totalMarks × (matchedCorrect − wrongSelected) / totalCorrect
            // Clamped to [0, totalMarks]
            if (!allowPartialCredit)
                return new MarkResult(false, 0,
                    BuildMultipleAnswerFeedback(predefined));

            // A selected Id counts as wrong when it is not a correct option, including Ids that
            // belong to no option of this question.
            int correctSelected = submittedIds.Count(id => correctIds.Contains(id));
            int wrongSelected = submittedIds.Count(id => !correctIds.Contains(id));

            // Each wrong pick cancels one right pick, floored at 0. With 3 correct options and 6
            // marks, picking 2 right and 1 wrong gives net 1 and 6 × 1/3 = 2.00 marks. Picking 1
            // right and 2 wrong gives 0.
            int netScore = Math.Max(0, correctSelected - wrongSelected);
            // The decimal cast keeps the fraction. Integer division would truncate 1/3 to 0. The
            // result never exceeds totalMarks, because correctSelected is at most
            // correctIds.Count.
            decimal awardedMarks = totalMarks * ((decimal)netScore / correctIds.Count);

            // Math.Round with no mode uses banker's rounding to 2 places. For example, 10 × 1/3 is
            // stored as 3.33.
            return new MarkResult(
                IsCorrect: false,
                MarksObtained: Math.Round(awardedMarks, 2),
                Feedback: BuildMultipleAnswerFeedback(predefined));
        }

        // ── Matching ─────────────────────
        private static MarkResult MarkMatching(
            string? studentText,
            List<Answer> predefined,
            int totalMarks)
        {
            // Build expected pairs from Answers table
            // Each answer row has MatchPairLeft and MatchPairRight
            var expected = predefined
                .Where(a => a.MatchPairLeft != null && a.MatchPairRight != null)
                .GroupBy(a => a.MatchPairLeft!, StringComparer.OrdinalIgnoreCase)
                .Select(g => new { Left = g.Key, Right = g.First().MatchPairRight! })
                .ToList();

            if (!expected.Any()) return new MarkResult(false, 0, null);

            // Left keys were already grouped with the same case-insensitive comparer, so
            // ToDictionary sees no duplicate key. Where a left item has several rows, the first
            // row's right side wins.
            var expectedDict = expected.ToDictionary(
                p => p.Left, p => p.Right, StringComparer.OrdinalIgnoreCase);

            // Student's submitted pairs as a JSON string like:
            // "[{\"LeftItem\":\"HTML\",\"SelectedRight\":\"structure\"},...]"
            List<StudentMatchingPair>? submitted = null;
            // System.Text.Json matches property names case-sensitively by default, so "leftItem"
            // in camelCase deserialises to null and scores nothing. A literal JSON null gives a
            // null list, which is caught below.
            try
            {
                submitted = JsonSerializer.Deserialize<List<StudentMatchingPair>>(
                    studentText ?? "[]");
            }
            catch
            {
                // Legacy format: "HTML:structure,CSS:styling" fallback
                submitted = (studentText ?? string.Empty)
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Split(':', 2))
                    .Where(p => p.Length == 2)
                    .Select(p => new StudentMatchingPair
                    {
                        LeftItem = p[0].Trim(),
                        SelectedRight = p[1].Trim()
                    })
                    .ToList();
            }

            if (submitted == null || !submitted.Any())
                return new MarkResult(false, 0, "No matching pairs submitted.");

            int correctCount = 0;
            int total = expectedDict.Count;
            var matchedLefts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // a pair repeated counts once

            foreach (var sub in submitted)
            {
                // Left items not in the expected set are ignored. A null left item is looked up as
                // "", which never matches, so LeftItem! below is non-null.
                if (expectedDict.TryGetValue(sub.LeftItem ?? "", out var expectedRight))
                {
                    if (string.Equals(
                        sub.SelectedRight?.Trim(),
                        expectedRight.Trim(),
                        StringComparison.OrdinalIgnoreCase) && matchedLefts.Add(sub.LeftItem!))
                    {
                        correctCount++;
                    }
                }
            }

            // Full correctness also needs exactly as many submitted pairs as expected, so extra or
            // repeated pairs block IsCorrect even when every expected pair was matched.
            bool isCorrect = correctCount == total && submitted.Count == total;
            // Marks are proportional to the pairs matched. With 4 expected pairs, 3 right and 5
            // marks, the score is 3/4 × 5 = 3.75.
            decimal marks = isCorrect
                                ? totalMarks
                                : Math.Round((decimal)correctCount / total * totalMarks, 2);

            string? feedback = isCorrect ? null :
                $"Correct matches: {correctCount}/{total}. " +
                $"Correct pairs: {string.Join(", ", expectedDict.Select(p => $"{p.Key} → {p.Value}"))}";

            return new MarkResult(isCorrect, marks, feedback);
        }

        // ── FillInBlank ──────────────────
        private static MarkResult MarkTextAnswer(
            string? studentText,
            List<Answer> predefined,
            int totalMarks)
        {
            // Blank or whitespace-only answers score 0 with no feedback, before any comparison is
            // made.
            if (string.IsNullOrWhiteSpace(studentText))
                return new MarkResult(false, 0, null);

            // Find the correct answer for fill-in-the-blank
            var correct = predefined.FirstOrDefault(a => a.IsCorrect)
                       ?? predefined.FirstOrDefault();   // some implementations store the single expected answer without marking one as correct

            // The caller guarantees predefined is non-empty, so correct is null only in theory. A
            // row with null AnswerText cannot be compared and scores 0.
            if (correct?.AnswerText == null)
                return new MarkResult(false, 0, null);

            // The comparison is trimmed and case-insensitive, but otherwise exact. Inner spacing
            // and punctuation must match.
            bool isCorrect = string.Equals(
                studentText.Trim(),
                correct.AnswerText.Trim(),
                StringComparison.OrdinalIgnoreCase);

            return new MarkResult(
                IsCorrect: isCorrect,
                MarksObtained: isCorrect ? totalMarks : 0,
                Feedback: isCorrect ? null :
                    $"Expected answer: {correct.AnswerText}. {correct.Explanation}".TrimEnd('.'));
        }

        // ── Helpers ──────────────────────

        private static HashSet<Guid> ParseGuids(string? csv)
            => (csv ?? string.Empty)
               .Split(',', StringSplitOptions.RemoveEmptyEntries)
               .Select(s => Guid.TryParse(s.Trim(), out var g) ? g : Guid.Empty)
               .Where(g => g != Guid.Empty)
               .ToHashSet();

        /// <summary>
        /// Lists the text of every correct option, in stored order. A null AnswerText shows up as
        /// an empty entry between commas.
        /// </summary>
        private static string BuildMultipleAnswerFeedback(List<Answer> predefined)
        {
            var correct = predefined.Where(a => a.IsCorrect).Select(a => a.AnswerText);
            return $"Correct options: {string.Join(", ", correct)}";
        }

        // ── Marking result record ─────────────────────────────────
        private sealed record MarkResult(
            bool IsCorrect,
            decimal MarksObtained,
            string? Feedback);

        // ── Student matching pair (JSON deserialization) ──────────
        private class StudentMatchingPair
        {
            public string? PairId { get; set; }
            public string? LeftItem { get; set; }
            public string? SelectedRight { get; set; }
        }
    }
}
