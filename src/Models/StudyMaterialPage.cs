/*
 * One page of content belonging to a StudyMaterialContent row.
 */
namespace Models;

public class StudyMaterialPage
{
    public Guid Id { get; set; }
    public Guid StudyMaterialContentId { get; set; }
    public string? Content { get; set; }
}
