/*
 * Models an inpatient admission whose derived flags are computed from its list of movements. The
 * observation, ICU-transfer and discharge checks each scan Movements with Any, so their results
 * change as movements are added. The day-surgery flag instead compares IhsCode with a fixed
 * specialty code. The constructor starts with an empty movement list and an empty VisitId, so
 * those scans find nothing rather than a null list unless a caller replaces it. Low and High give
 * the admission and discharge times as the event's span.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Extractor.Core.Domain
{
    /// <summary>
    ///     PATIENT ADMISSION
    /// </summary>
    public class PatientAdmission : Entity<string>, IHealthEvent, IVisitEntity
    {
        public PatientAdmission()
        {
            Movements = new List<PatientMovement>();
            VisitId = string.Empty;
        }

        #region observation status order

        /*
         * SPECIALTY - Specialties that entitle a specialty transfer to an Observation status order.
        */
        private readonly long[] observationSpecialties =
            { 18, 23, 24, 36, 41, 65, 94 };

        /*
         * SPECIALTY - code for day surgery.
        */
        private readonly string DaySurgerySpecialty = "23";

        #endregion

        public Visit Visit { get; set; }
        public string VisitId { get; set; } //Foreign key
        public DateTime Datetime { get; set; }
        public List<PatientMovement> Movements { get; set; }
        public bool IsICU { get; set; }
        public string IhsCode { get; set; }
        public DateTime? DischargeTime { get; set; }
        public DateTime Low => Datetime;
        public DateTime? High => DischargeTime;
        public string FileNumber => "405";

        public bool IsObservation =>
            Movements.Any(x => x.IsSpecialtyTransfer && observationSpecialties.Contains(x.Specialty));

        /// <summary>
        /// Needs a single movement that both has MovementType 4 and is flagged ICU; two separate
        /// movements with one condition each do not count.
        /// </summary>
        public bool IsICUTransfer =>
            Movements.Any(x => x.MovementType == 4 && x.IsICU);

        public bool IsDaySurgery => IhsCode == DaySurgerySpecialty;

        public bool IsDischarged =>
            Movements.Any(x => x.IsDischarge);

        public string DischargeCode
        {
            get
            {
                // No discharge movement at all gives null before the list is searched again.
                if (!IsDischarged)
                {
                    return null;
                }

                // Takes the first discharge movement with a positive code. If discharge movements
                // exist but every code is zero or less, the result is still null.
                var discharge =
                    Movements.FirstOrDefault(x => x.IsDischarge && x.DischargeCode > 0);

                return discharge?.DischargeCode.ToString();
            }
        }

        public string HSLOC { get; set; }
    }
}
