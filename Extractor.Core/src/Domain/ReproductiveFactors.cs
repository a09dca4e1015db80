/*
 * Holds pregnancy-history counts and expected-delivery dates, pairing each count with an update
 * date and a LOINC code. Only TotalParity is derived. Low is a plain settable value that High
 * mirrors, so callers must set Low for the event to carry a date.
 */
using System;

namespace Extractor.Core.Domain
{
    public class ReproductiveFactors : Entity<string>, IHealthEvent
    {
        public ReproductiveFactors()
        {
            PrematureBirthsLoinc = string.Empty;
            FullTermBirthsLoinc = string.Empty;
            TotalBirthParityLoinc = string.Empty;
            TotalPregGravidaLoinc = string.Empty;
            EddLoinc = string.Empty;
        }

        public DateTime ObtainedDate { get; set; }
        public int PrematureBirths { get; set; }
        public DateTime? PrematureBirthsUpdated { get; set; }
        public string PrematureBirthsLoinc { get; set; }
        public int FullTermBirths { get; set; }
        public DateTime? FullTermBirthsUpdated { get; set; }
        public string FullTermBirthsLoinc { get; set; }
        /// <summary>
        /// Sums premature and full-term births; for example 1 premature and 2 full-term give 3. It
        /// ignores TotalPregnancies and is recomputed on each read.
        /// </summary>
        public int TotalParity => PrematureBirths + FullTermBirths;
        public int TotalPregnancies { get; set; }
        public DateTime? TotalPregUpdated { get; set; }
        public string TotalBirthParityLoinc { get; set; }
        public string TotalPregGravidaLoinc { get; set; }
        public bool CurrentlyPregnant { get; set; }
        public DateTime? CurrentlyPregnantUpdated { get; set; }
        public string EddLoinc { get; set; }
        public DateTime? EddLMP { get; set; }
        public DateTime? EddLMPEntered { get; set; }
        public DateTime? DefinitiveEdd { get; set; }
        public DateTime? EddUltrasound { get; set; }

        /// <summary>
        /// If Low is never set, both Low and High stay at DateTime.MinValue.
        /// </summary>
        public DateTime Low { get; set; }

        public DateTime? High => Low;
        public string FileNumber => "9000017";
    }
}
