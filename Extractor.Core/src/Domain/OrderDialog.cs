namespace Extractor.Core.Domain;

public class OrderDialog : Entity<long>
{
    public OrderDialog()
    {
        Name = string.Empty;
    }

    public string Name { get; set; }
}
