using System.Collections.Generic;

using Cqm.Models.Core;

namespace Cqm.Measures
{
    /// <summary>
    /// A measure the engine can compute: validated once, evaluated per patient and aggregated into
    /// the result it creates.
    /// </summary>
    public interface IMeasureEvaluator
    {
        string MeasureId { get; }

        MeasureSubject Subject { get; }

        MeasureScoring Scoring { get; }

        void Validate();

        List<LogicResult> Evaluate(PatientRoot patient, MeasurementPeriod period);

        void Aggregate(MeasureResultAggregate aggregate, List<LogicResult> units);

        MeasureResultAggregate CreateResult();
    }
}
