/*
 * Defines two CMS1028v3 populations, each reading encounter lists from the Query inherited from
 * CMS1028v3EvaluatorBase and reporting their counts as numerator and numerator exclusion.
 * Population2 repeats Population1's logic using the lists whose names exclude
 * blood-transfusion-only complications. A result value is set only when its list is non-empty, so
 * a patient with no matching encounters leaves the result untouched.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using System;
using System.Linq;

namespace Cqm.Measures.EH
{
    public class CMS1028v3Population1Evaluator : CMS1028v3EvaluatorBase
    {
    
        public CMS1028v3Population1Evaluator()
        {
            this.Name = "Population1";
        }


        public override void Numerator (MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var eps = Query.DeliveryEncountersWithSevereObstetricComplications;
           

            // A list count is never negative, so this test and the != 0 tests below behave alike;
            // an empty list leaves the numerator unset.
            if(eps.Count > 0) {
                result.SetNumerator(eps.Count);
            }

        
        }

        public override void NumeratorExclusion (MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            
                var eps = Query.SOCWithHysterectomyOrBloodTransfusionWithPlacentaIncretaOrPlacentaPercretaWithoutAdditionalSOC;
                if(eps.Count != 0) {
                    result.SetNumeratorExclusion(eps.Count);
                }

        }
    }


    public class CMS1028v3Population2Evaluator : CMS1028v3EvaluatorBase
    {
    
        public CMS1028v3Population2Evaluator()
        {
            this.Name = "Population2";
        }


        public override void Numerator (MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
                // Uses the same query but the variant list, so an encounter whose only
                // complication is a blood transfusion is not counted here.
                var  eps = Query.DeliveryEncountersWithSevereObstetricComplicationsExcludingBloodTransfusionsOnly;
                
                if (eps.Count != 0) {
                    result.SetNumerator(eps.Count);
                }

        }

        public override void NumeratorExclusion (MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
           
                var eps = Query.SOCExcludingBloodTransfusionsOnlyWithHysterectomyOrBloodTransfulsionWithPlacentaIncretaOrPlacentaPercretaWithoutAdditionalSOC;

                if (eps.Count != 0) {
                    result.SetNumeratorExclusion(eps.Count);
                }
           
        }
    }
}
