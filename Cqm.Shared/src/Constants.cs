using System.Collections.Generic;

namespace Cqm.Shared
{
    /// <summary>
    ///  List of constants used in the application
    /// </summary>
    public static class Constants
    {
        #region Measure Population Names
        /// <summary>
        /// These codes must match the keys of PopulationValueSet, which maps each one to its
        /// display name.
        /// </summary>
        public const string DENEX = "DENEX"; // Denominator Exclusions
        public const string DENOM = "DENOM"; // Denominator
        public const string DENEXCEP = "DENEXCEP"; // Denominator Exceptions
        public const string IPOP = "IPOP"; // Initial Patient Population
        public const string MSRPOPL = "MSRPOPL"; // Measure Population
        public const string MSRPOPLEX = "MSRPOPLEX"; // Measure Population Exclusions
        public const string NUMER = "NUMER"; // Numerator
        public const string NUMEX = "NUMEX"; // Numerator Exclusions
        #endregion

        #region Known Code Values
        /// <summary>
        ///  Race Value Set
        /// </summary>
        public static Dictionary<string, string> RaceList = new Dictionary<string, string>
        {
            {"1002-5", "American Indian or Alaskan Native"}, // American Indian or Alaskan Native
            {"2028-9", "Asian"}, // Asian
            {"2054-5", "Black or African American"}, // Black or African American
            {"2076-8", "Native Hawaiian or Other Pacific Islander"}, // Native Hawaiian or Other Pacific Islander
            {"2131-1", "Other Race"}, // Other Race
            {"2106-3", "White"}, // White
        };

        /// <summary>
        ///  Ethnicity Value Set
        /// </summary>
        public static Dictionary<string, string> EthnicityList = new Dictionary<string, string>
        {
            {"2186-5", "Not Hispanic or Latino"},  // Not Hispanic or Latino
            {"2135-2", "Hispanic or Latino"},  // Hispanic or Latino
        };

        /// <summary>
        ///  Gender Value Set
        /// </summary>
        public static Dictionary<string, string> GenderList = new Dictionary<string, string>
        {
            {"F", "Female"}, // Female
            {"M", "Male"}, // Male
            {"UN", "Undifferentiated"}, // Undifferentiated
        };

        /// <summary>
        ///  Payer Value Set
        /// </summary>
        public static Dictionary<string, string> PayerList = new Dictionary<string, string>
        {
            {"A", "Medicare"},
            {"B", "Medicaid"},
            {"C", "Private Health Insurance"},
            {"D", "Other"},
        };

        /// <summary>
        /// Lookup from population code to display name; keys repeat the population constants above
        /// as literals, so a renamed constant needs the same change here.
        /// </summary>
        public static Dictionary<string, string> PopulationValueSet = new Dictionary<string, string>
        {
            {"DENEX", "Denominator Exclusions"}, // Denominator Exclusions
            {"DENOM", "Denominator"}, // Denominator
            {"DENEXCEP", "Denominator Exceptions"}, // Denominator Exceptions
            {"IPOP", "Initial Patient Population"}, // Initial Patient Population
            {"MSRPOPL", "Measure Population"}, // Measure Population
            {"NUMER", "Numerator"}, // Numerator
            {"NUMEX", "Numerator Exclusions"}, // Numerator Exclusions
            {"MSRPOPLEX", "Measure Population Exclusions"}, // Measure Population Exclusions
        };
        #endregion
    }
}
