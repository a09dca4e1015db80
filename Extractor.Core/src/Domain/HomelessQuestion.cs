/*
 * Answer to a homelessness question; all three fields default to null until set.
 */
namespace Extractor.Core.Domain;

public class HomelessQuestion
{
    public DateTime? HomelessStatusQuestionDate { get; set; }
    public bool? HomelessStatus { get; set; }
    public string HomelessType { get; set; }
}
