/*
 * A medication activity with supply, dosage, route and timing details. It also has a factory that
 * derives a discharge copy of an existing medication and gives that copy a composite source id.
 */
using Cqm.Models.Onc;
using System;

namespace Cqm.Models.Qrda
{
    public class MedicationRef : ResultActivityRef
    {
        public string RepeatNumber { get; set; }
        public string DaysSupply { get; set; }
        public string Supply { get; set; }
        public string Dosage { get; set; }
        public MedicationPeriod Period { get; set; }
        public CodeSetRef RouteCode { get; set; }

        public DateTime? AuthorDate { get; set; }

        public override string ToString()
        {
            return $"{base.ToString()}, RouteCode:{RouteCode}";
        }

        public string OrderId { set; get; }

        /// <summary>
        /// Requires dm, dm.ActivityCode and dm.EffectiveTime to be non-null. The copy gets the
        /// discharge template and a fresh EffectiveTime object, so changing its bounds leaves dm
        /// untouched. Period and RouteCode point to the same objects as in dm, and DaysSupply,
        /// Supply, Dosage, AuthorDate and OrderId are not carried over.
        /// </summary>
        public static MedicationRef CreateMedicationDischarge(MedicationRef dm)
        {
            // Rebuilding each bound from Ticks keeps the same clock value but resets Kind to
            // Unspecified, and a null High stays null.
            var m = new MedicationRef()
            {
                ActivityCode = dm.ActivityCode,
                EffectiveTime = new DateRangeRef()
                {
                    Low = new DateTime(dm.EffectiveTime.Low.Ticks),
                    High = dm.EffectiveTime.High == null ? null : new DateTime(dm.EffectiveTime.High.Value.Ticks)
                },
                Comment = dm.Comment,
                IEN = dm.IEN,
                FileId = dm.FileId,
                Negation = dm.Negation,
                NegationReason = dm.NegationReason,
                Period = dm.Period,
                RepeatNumber = dm.RepeatNumber,
                Result = dm.Result,
                RouteCode = dm.RouteCode,
                Template = "2.16.840.1.113883.10.20.24.3.105",
                SourceId = CreateSourceId(dm.IEN, dm.FileId, dm.ActivityCode.Code, dm.Template, dm.EffectiveTime.Low.Ticks),
                Text = dm.Text
            };
            return m;
        }
        /// <summary>
        /// Joins the parts with colons in order. For example, IEN "12", FileId "52", code "C1",
        /// template "T" and ticks 100 give "12:52:C1:T:100", and a null part becomes empty.
        /// </summary>
        private static string CreateSourceId(string ien, string fileId, string code, string template, long ticks)
        {
            return $"{ien}:{fileId}:{code}:{template}:{ticks}";
        }
    }
}
