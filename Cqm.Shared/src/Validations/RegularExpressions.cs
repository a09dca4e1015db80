/*
 * Regex patterns for institution identifier and contact fields, plus validation messages that
 * embed each property name and pattern.
 */
using System.Linq;
using Cqm.Shared.Models;

namespace Cqm.Shared.Validations
{
    public static class RegularExpressions
    {
        public const string TIN = @"^\d{9}$";

        /// <summary>
        /// Five digits, optionally a hyphen or space and four more, for example 12345-6789.
        /// </summary>
        public const string Zip = @"^\d{5}(?:[-\s]\d{4})?$";
        /// <summary>
        /// Ten digits with a nonzero first digit; the trailing ? only makes {9} lazy, so all ten
        /// are still required.
        /// </summary>
        public const string NPI = @"^[1-9]{1}[0-9]{9}?$";
        public const string Phone = @"^\D?(\d{3})\D?\D?(\d{3})\D?(\d{4}|[2-9]\d{2}-\d{3}-\d{4})$";
    }

    public static class ValidationMessages 
    { 
        /// <summary>
        /// Constant interpolation compiles because nameof and the pattern constants are
        /// compile-time constants.
        /// </summary>
        public const string TIN = $"The ({nameof(Institution.TIN)}) must be in the format {RegularExpressions.TIN}.";
        public const string Zip = $"The ({nameof(Institution.Zip)}) must be in the format {RegularExpressions.Zip}.";
        public const string NPI = $"The ({nameof(Institution.NPI)}) must be in the format {RegularExpressions.NPI}. ";
        public const string Phone = $"The ({nameof(Institution.Phone)}) must be in the format {RegularExpressions.Phone}.";
    }
}
