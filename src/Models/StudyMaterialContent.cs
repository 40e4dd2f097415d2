/*
 * The content body for one study material. StudyMaterialPage rows sit under it.
 */
namespace Models;

public class StudyMaterialContent
{
    public Guid Id { get; set; }
    public Guid StudyMaterialId { get; set; }
    public string? Content { get; set; }
}
