namespace Cqm.Models.Qrda
{
    /// <summary>
    /// A given and family name pair; ToString prints "Family, Given" and leaves a null part empty.
    /// </summary>
    public class Name
    {
        public string Given { get; set; }

        public string Family { get; set; }

        public override string ToString()
        {
            return Family + ", "+Given;
        }
    }
}
