namespace Extractor.Core.Domain;

public class MigrantQuestion
{
    public DateTime? MigrantWorkerQuestionDate { get; set; }
    public bool? MigrantWorkerStatus { get; set; }
    public string MigrantWorkerType { get; set; }
}
