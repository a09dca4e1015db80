namespace Cqm.Models.Qrda
{
    /// <summary>
    /// A performer of the document: the clinician or organisation that the Cat I record names.
    /// </summary>
    public class ProviderRef
    {
        public string Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string NPI { get; set; }
        public string CCN { get; set; }
        public string TIN { get; set; }
        public string TaxonomyCode { get; set; }

        public override string ToString()
        {
            return $"{LastName}, {FirstName}, NPI:{NPI}";
        }
    }
}
