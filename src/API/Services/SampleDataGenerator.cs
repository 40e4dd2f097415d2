/*
 * Builds fixed sample data for development: one test, three questions tied to a given test id, and
 * lists of module ids, test types, question types and difficulty levels that the samples draw on.
 * Every method creates new objects on each call, so a caller can change what it gets without
 * affecting later calls. Ids on the test and its questions are left as Guid.Empty, and nothing
 * here generates them. The module id on the sample test is the first entry returned by
 * GetSampleModuleIds.
 */
using Models;

namespace API.Services
{
    /// <summary>
    /// Service to generate sample test data for testing and development purposes
    /// </summary>
    public static class SampleDataGenerator
    {
        /// <summary>
        /// Generates a sample test with default values
        /// </summary>
        /// <returns>A Test object with sample data</returns>
        public static Test GetSampleTest()
        {
            // The dates are read from the clock at each call, so the window opens one day after
            // the call and closes 30 days after it, and two calls made at different times give
            // different dates. A pass needs 60 of the 100 total marks, and TestType "Exam" is one
            // of the values GetTestTypes lists.
            return new Test
            {
                Id = Guid.Empty,
                ModuleId = Guid.Parse("a0000001-0001-0001-0001-000000000001"),
                Title = "Sample Midterm Exam",
                Slug = "sample-midterm-exam",
                Description = "This is a sample test for development purposes. Contains questions covering chapters 1-5.",
                Instructions = "Please read each question carefully. You have 90 minutes to complete this test. Make sure to save your answers periodically.",
                TestType = "Exam",
                TotalMarks = 100,
                PassingMarks = 60,
                DurationMinutes = 90,
                StartDate = DateTime.UtcNow.AddDays(1),
                EndDate = DateTime.UtcNow.AddDays(30),
                MaxAttempts = 3,
                AllowedAttempts = 3,
                TimeBetweenAttemptsHours = 24,
                ShowResultsImmediately = false,
                ShowCorrectAnswers = true,
                ShowScoreAfterSubmission = true,
                RandomizeQuestions = true,
                RandomizeAnswers = false,
                QuestionsPerPage = 1,
                AutoGrading = true,
                RequiresManualGrading = false,
                GradingRubric = "Standard grading: A (90-100), B (80-89), C (70-79), D (60-69), F (<60)",
                WeightagePercent = 30.00M,
                RequiresPreviousTestCompletion = false,
                MinimumScoreToUnlock = null,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Generates sample questions for a test
        /// </summary>
        /// <param name="testId">The test ID to link questions to</param>
        /// <returns>List of sample Question objects</returns>
        public static List<Question> GetSampleQuestions(Guid testId)
        {
            // Returns three questions with SequenceOrder 1 to 3, worth 5, 15 and 3 marks. All are
            // mandatory, and only the essay allows partial credit. Each one carries the testId
            // passed in, unchecked.
            return new List<Question>
            {
                new Question
                {
                    // This is left empty like the test Id, since the method never generates
                    // question ids.
                    Id = Guid.Empty,
                    TestId = testId,
                    QuestionText = "What is the capital of France?",
                    QuestionType = "MultipleChoice",
                    Marks = 5,
                    DifficultyLevel = "Easy",
                    SequenceOrder = 1,
                    IsMandatory = true,
                    AllowPartialCredit = false
                },
                new Question
                {
                    Id = Guid.Empty,
                    TestId = testId,
                    QuestionText = "Explain the concept of polymorphism in object-oriented programming.",
                    QuestionType = "Essay",
                    Marks = 15,
                    DifficultyLevel = "Medium",
                    SequenceOrder = 2,
                    IsMandatory = true,
                    AllowPartialCredit = true
                },
                new Question
                {
                    Id = Guid.Empty,
                    TestId = testId,
                    QuestionText = "C# is a statically-typed language.",
                    QuestionType = "TrueFalse",
                    Marks = 3,
                    DifficultyLevel = "Easy",
                    SequenceOrder = 3,
                    IsMandatory = true,
                    AllowPartialCredit = false
                }
            };
        }

        /// <summary>
        /// Gets sample module IDs (uses existing test modules)
        /// </summary>
        /// <returns>List of available module IDs</returns>
        public static List<Guid> GetSampleModuleIds()
        {
            // Five module ids in fixed order; the sample test points at the first one.
            return new List<Guid>
            {
                Guid.Parse("a0000001-0001-0001-0001-000000000001"),
                Guid.Parse("a0000001-0001-0001-0001-000000000002"),
                Guid.Parse("a0000001-0001-0001-0001-000000000003"),
                Guid.Parse("a0000001-0001-0001-0001-000000000004"),
                Guid.Parse("a0000001-0001-0001-0001-000000000005")
            };
        }

        /// <summary>
        /// Gets available test types
        /// </summary>
        /// <returns>List of test types</returns>
        public static List<string> GetTestTypes()
        {
            // Five test types in fixed order; the sample test uses Exam.
            return new List<string>
            {
                "Quiz",
                "Exam",
                "Assignment",
                "Practice",
                "Survey"
            };
        }

        /// <summary>
        /// Gets available question types
        /// </summary>
        /// <returns>List of question types</returns>
        public static List<string> GetQuestionTypes()
        {
            // Seven question types; the sample questions use only MultipleChoice, Essay and
            // TrueFalse.
            return new List<string>
            {
                "MultipleChoice",
                "TrueFalse",
                "ShortAnswer",
                "Essay",
                "Matching",
                "FillInBlank",
                "FileUpload"
            };
        }

        /// <summary>
        /// Gets available difficulty levels
        /// </summary>
        /// <returns>List of difficulty levels</returns>
        public static List<string> GetDifficultyLevels()
        {
            // Three levels ordered Easy, Medium, Hard; the sample questions use only Easy and
            // Medium.
            return new List<string>
            {
                "Easy",
                "Medium",
                "Hard"
            };
        }
    }
}
