/*
 * Configures one test inside a module: total and passing marks, an optional duration and
 * availability window, attempt limits, and switches for presentation and result display. It also
 * holds the grading mode and the unlock conditions. Question rows attach to it through TestId, and
 * TestAttempt rows record students' tries.
 */
namespace Models;

public class Test
{
    public Guid Id { get; set; }
    public Guid ModuleId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Slug { get; set; }
    public string? Description { get; set; }
    public string? Instructions { get; set; }
    public string? TestType { get; set; }
    public int TotalMarks { get; set; }
    public int PassingMarks { get; set; }
    /// <summary>
    /// A null value here leaves no time limit stored. StartDate and EndDate below are likewise
    /// optional.
    /// </summary>
    public int? DurationMinutes { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int MaxAttempts { get; set; }
    public int AllowedAttempts { get; set; }
    public int TimeBetweenAttemptsHours { get; set; }
    public bool ShowResultsImmediately { get; set; }
    public bool ShowCorrectAnswers { get; set; }
    public bool ShowScoreAfterSubmission { get; set; }
    public bool RandomizeQuestions { get; set; }
    public bool RandomizeAnswers { get; set; }
    public int QuestionsPerPage { get; set; }
    public bool AutoGrading { get; set; }
    public bool RequiresManualGrading { get; set; }
    public string? GradingRubric { get; set; }
    public decimal WeightagePercent { get; set; }
    public bool RequiresPreviousTestCompletion { get; set; }
    public decimal? MinimumScoreToUnlock { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>The web app's path to this test.</summary>
    public string LinkUrl => $"/tests/{Id}";
}
