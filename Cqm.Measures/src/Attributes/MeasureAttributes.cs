using System;

using Cqm.Models.Core;

namespace Cqm.Measures.Attributes
{
    /// <summary>
    /// The measure ids an evaluator computes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class MeasureIdsAttribute : Attribute
    {
        public MeasureIdsAttribute(params string[] ids)
        {
            Ids = ids;
        }

        public string[] Ids { get; }
    }

    /// <summary>
    /// The scoring an evaluator uses.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class MeasureScoringAttribute : Attribute
    {
        public MeasureScoringAttribute(MeasureScoring scoring)
        {
            Scoring = scoring;
        }

        public MeasureScoring Scoring { get; }
    }

    /// <summary>
    /// The subjects an evaluator counts.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class MeasureSubjectsAttribute : Attribute
    {
        public MeasureSubjectsAttribute(params MeasureSubject[] subjects)
        {
            Subjects = subjects;
        }

        public MeasureSubject[] Subjects { get; }
    }

    /// <summary>
    /// A fixed identifier of an evaluator class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class EvaluatorIdAttribute : Attribute
    {
        public EvaluatorIdAttribute(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }
}
