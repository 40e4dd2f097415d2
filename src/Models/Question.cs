/*
 * A question in a test, linked through TestId, with marks and a sequence number. Answer rows refer
 * back to it through QuestionId.
 */
namespace Models;

public class Question
{
    public Guid Id { get; set; }
    public Guid TestId { get; set; }
    public string QuestionText { get; set; } = string.Empty;
    public string QuestionType { get; set; } = string.Empty;
    public int Marks { get; set; }
    public string? DifficultyLevel { get; set; }
    public int SequenceOrder { get; set; }
    public bool IsMandatory { get; set; }
    public bool AllowPartialCredit { get; set; }
}
