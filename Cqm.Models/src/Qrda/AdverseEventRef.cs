/*
 * Holds an extension that decides by value set whether an activity belongs to a measure, and an
 * adverse event activity that also carries a participant.
 */
using System.Linq;
using Cqm.Models.Onc;

namespace Cqm.Models.Qrda
{
    public static class ActivityRefExtensions
    {
        /// <summary>
        /// True when the activity code's value sets include "direct-reference-code", or share at
        /// least one entry with the measure's Hqmf value sets.
        /// </summary>
        public static bool IsPartOfMeasure(this ActivityRef  activity, MeasureRootRef measure)
        {
            return activity.ActivityCode.ValueSets.Contains("direct-reference-code") ||
                   activity.ActivityCode.ValueSets.Intersect(measure.Hqmf.ValueSets).Any();
        }
    }
    public class AdverseEventRef: ActivityRef
    {
        public ParticipantRef Participant { get; set; }
    }
}
