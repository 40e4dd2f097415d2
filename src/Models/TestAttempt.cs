/*
 * One student's attempt at a test, numbered by AttemptNumber and stamped with AttemptDate.
 */
namespace Models;

public class TestAttempt
{
    public Guid Id { get; set; }
    public Guid TestId { get; set; }
    public Guid StudentId { get; set; }
    public int AttemptNumber { get; set; }
    /// <summary>
    /// New attempts start as "InProgress". TestAttemptRepository treats only "Completed" as
    /// finished, so any other value counts as not completed and never as in progress.
    /// </summary>
    public string Status { get; set; } = "InProgress";
    public DateTime AttemptDate { get; set; }
    public decimal? Score { get; set; }
    public decimal? ScorePercent { get; set; }
    public bool IsPassed { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>The web app's path to this attempt's result.</summary>
    public string LinkUrl => $"/results/{Id}";
}
