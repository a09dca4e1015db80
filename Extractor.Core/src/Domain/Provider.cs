using System;

namespace Extractor.Core.Domain
{
    /// <summary>
    ///     PROVIDER
    /// </summary>
    public class Provider : Entity<string>
    {
        public Provider()
        {
            Name = string.Empty;
            Npi = string.Empty;
            TenantId = string.Empty;
        }

        public string Name { get; set; }
        public string Npi { get; set; }
        public bool IsProvider { get; set; }

        public string TenantId { get; set; }

        /// <summary>
        /// A provider without an NPI is invalid.
        /// </summary>
        public override bool IsValid()
        {
            return !string.IsNullOrEmpty(Npi);
        }

        /// <summary>
        /// Throws when Id is not numeric; a null Id gives 0.
        /// </summary>
        public long Index => Convert.ToInt64(Id);

        /// <summary>
        ///     Assumes Lastname is stored before comma then firstname after comma
        /// </summary>
        /// <returns>Provider first Name</returns>
        public virtual string FirstName()
        {
            if (string.IsNullOrEmpty(Name)) return "";

            var tempName = Name.Trim();
            var names = tempName.Split(',');
            return names != null && names.Length > 1 ? names[1].Trim() : "";
        }

        /// <summary>
        ///     Assumes Lastname is stored before comma then firstname after comma
        /// </summary>
        /// <returns>Provider Last Name</returns>
        public virtual string LastName()
        {
            if (string.IsNullOrEmpty(Name)) return "";

            var tempName = Name.Trim();
            var names = tempName.Split(',');

            return names != null && names.Length > 0 ? names[0].Trim() : "";
        }
    }
}
