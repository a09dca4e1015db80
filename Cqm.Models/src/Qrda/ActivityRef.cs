/*
 * Models an activity event that extends EventRef with source identifiers, a template, an activity
 * code and display text. Default equality adds SourceId to the base EventRef comparison. A
 * separate static comparer instead matches activities by template, activity code and
 * effective-time start, and ignores SourceId.
 */
using System;
using System.Collections.Generic;

namespace Cqm.Models.Qrda
{
    public class ActivityRef : EventRef, IEquatable<ActivityRef>
    {
        /// <summary>
        /// Use this comparer, for example with Distinct or a HashSet, to treat records that differ
        /// in SourceId but share Template, ActivityCode and EffectiveTime.Low as one activity.
        /// </summary>
        public static IEqualityComparer<ActivityRef> TemplateActivityCodeComparer { get; } =
            new TemplateActivityCodeLowDateEqualityComparer();

        public string SourceId { get; set; }

        public string IEN { get; set; }

        public string FileId { get; set; }

        public string Template { get; set; }

        public CodeSetRef ActivityCode { get; set; }

        public string Text { get; set; }

        public bool Virtual { get; set; }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires an exact runtime type match, so a subclass instance never equals a plain
            // ActivityRef even when all fields agree.
            if (obj.GetType() != GetType()) return false;
            return Equals((ActivityRef)obj);
        }

        public string FullfilmentReferenceId { get; set; }

        public override int GetHashCode()
        {
            // Multiplying the base hash by 397 before the XOR makes it less likely that equal
            // parts cancel to zero; a null SourceId contributes 0.
            return base.GetHashCode()*397 ^ (SourceId?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            return $"Name: {Template} - {Text}, {ActivityCode}, Date: {EffectiveTime}";
        }

        private sealed class TemplateActivityCodeLowDateEqualityComparer : IEqualityComparer<ActivityRef>
        {
            public bool Equals(ActivityRef x, ActivityRef y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (ReferenceEquals(x, null)) return false;
                if (ReferenceEquals(y, null)) return false;
                if (x.GetType() != y.GetType()) return false;
                // The static object Equals lets two null activity codes match without throwing.
                return x.Template == y.Template && Equals(x.ActivityCode, y.ActivityCode) &&
                       Equals(x.EffectiveTime.Low, y.EffectiveTime.Low);
            }

            public int GetHashCode(ActivityRef obj)
            {
                return HashCode.Combine(obj.Template, obj.ActivityCode, obj.EffectiveTime.Low);
            }
        }

        public bool Equals(ActivityRef other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(this, other)) return true;
            // SourceId is compared ordinally and case-sensitively, and two null SourceIds count as
            // equal.
            return base.Equals(other) && SourceId == other.SourceId;
        }
    }
}
