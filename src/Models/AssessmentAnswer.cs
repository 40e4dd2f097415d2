/*
 * A student's response to one question within a TestAttempt. Correctness, marks, feedback, grader
 * and grading time are all nullable, so a row can exist before it is graded. The question's type
 * is stored on the row itself.
 */
namespace Models;

public class AssessmentAnswer
{
    public Guid Id { get; set; }
    public Guid TestAttemptId { get; set; }
    public Guid QuestionId { get; set; }
    public string QuestionType { get; set; } = string.Empty;
    public string? AnswerText { get; set; }
    public DateTime? AnsweredAt { get; set; }
    public int? TimeSpentSeconds { get; set; }
    public bool? IsCorrect { get; set; }
    public decimal? MarksObtained { get; set; }
    public string? InstructorFeedback { get; set; }
    public Guid? GradedBy { get; set; }
    public DateTime? GradedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
