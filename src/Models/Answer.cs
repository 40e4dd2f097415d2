/*
 * One answer option, linked to its question through QuestionId, with an optional explanation and
 * an optional left/right matching pair.
 */
namespace Models;

public class Answer
{
    public Guid Id { get; set; }
    public Guid QuestionId { get; set; }
    public string? AnswerText { get; set; }
    public bool IsCorrect { get; set; }
    public string? Explanation { get; set; }
    public string? MatchPairLeft { get; set; }
    public string? MatchPairRight { get; set; }
}
