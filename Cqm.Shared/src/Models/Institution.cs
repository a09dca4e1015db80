/*
 * Holds an institution profile whose properties carry data-annotation rules for display names,
 * required fields, patterns and length. The constructor sets most strings to empty and creates a
 * blank legal authenticator, so those members start non-null.
 */
using System.ComponentModel.DataAnnotations;

namespace Cqm.Shared.Models
{
    public class Institution
    {
        public Institution()
        {
            Name = string.Empty;
            Street = string.Empty;
            City = string.Empty;
            State = string.Empty;
            Zip = string.Empty;
            Phone = string.Empty;
            Fax = string.Empty;
            TIN = string.Empty;
            NPI = string.Empty;
            MCN = string.Empty;
            EHRCertificationId = string.Empty;
            CMSProgram = string.Empty;
            LegalAuthenticator = new Person();
        }

        [Display(Name = "Name")]
        [Required]
        public string Name { get; set; }


        [Display(Name = "Street")]
        [Required]
        public string Street { get; set; }

        [Display(Name = "City")]
        [Required]
        public string City { get; set; }

        [Display(Name = "State")]
        [Required]
        public string State { get; set; }

        /// <summary>
        /// Accepts five digits, optionally followed by a hyphen or whitespace and four more digits,
        /// such as 12345 or 12345-6789.
        /// </summary>
        [Display(Name = "Zip")]
        [Required]
        [RegularExpression(@"^\d{5}(?:[-\s]\d{4})?$", ErrorMessage = "Invalid Zip")]
        public string Zip { get; set; }

        /// <summary>
        /// Expects groups of three, three and four digits with optional non-digit separators; for
        /// example, (555) 123-4567 matches as "(", 555, ")", " ", 123, "-", 4567, and 5551234567
        /// also matches.
        /// </summary>
        [Display(Name = "Phone")]
        [Required]
        [RegularExpression(@"^\D?(\d{3})\D?\D?(\d{3})\D?(\d{4}|[2-9]\d{2}-\d{3}-\d{4})$", ErrorMessage = "Invalid Phone")]
        public string Phone { get; set; }

        /// <summary>
        /// Uses the same pattern as Phone but is not required; the regex attribute treats an empty
        /// value as valid.
        /// </summary>
        [Display(Name = "Fax")]
        [RegularExpression(@"^\D?(\d{3})\D?\D?(\d{3})\D?(\d{4}|[2-9]\d{2}-\d{3}-\d{4})$", ErrorMessage = "Invalid Fax")]
        public string Fax { get; set; }

        [Display(Name = "TIN")]
        [RegularExpression(@"^\d{9}$", ErrorMessage = "Invalid TIN")]
        public string TIN { get; set; }

        /// <summary>
        /// Requires ten digits with a nonzero first digit; the ? after {9} only makes that
        /// quantifier lazy, so the length stays exactly ten.
        /// </summary>
        [Display(Name = "NPI")]
        [RegularExpression(@"^[1-9]{1}[0-9]{9}?$", ErrorMessage = "Invalid NPI")]
        public string NPI { get; set; }

        [Display(Name = "CCN")]
        public string MCN { get; set; }

        [Display(Name = "CMS Program")]
        [Required]
        public string CMSProgram { get; set; }
        
        public string MipsValuePatchway { get; set; }

        [Display(Name = "Legal Authenticator")]
        public Person LegalAuthenticator { get; set; }

        [Display(Name = "EHR Certification Id")]
        [Required]
        [StringLength(18, MinimumLength = 12)]
        public string EHRCertificationId { get; set; }

        [Display(Name = "UDS Plus Funding Streams")]
        public string FundingStreams { get; set; }
    }
}
