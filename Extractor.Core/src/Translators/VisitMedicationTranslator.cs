/*
 * Turns visit medication records into medication events whose kind depends on where the medication
 * came from and on its prescription. Translate resolves the RxNorm code and, when present, a route
 * code. For each "Medication" category entry it asks TranslateMedication for an event and attaches
 * the route when one was found. TranslateMedication tries its cases in a fixed order and keeps the
 * first that produces an event: active outside medication, fibrinolytic therapy tied to a visit
 * AMI record, administered-in-clinic prescription, active prescription, any other prescription as
 * an order, and finally a plain active medication. Prescription supply, refills, quantity and
 * dosage are then copied onto whichever event was built.
 */
using Cqm.Models;
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Extractor.Core.Translators
{
    public class VisitMedicationTranslator : IVisitTranslator<VMedication>
    {
        private readonly ICodeSetService codeSetService;

        public VisitMedicationTranslator(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }

        /// <summary>
        /// Flattens the results for each medication lazily, so nothing is looked up until the
        /// sequence is enumerated.
        /// </summary>
        public IEnumerable<EventRef> Translate(IEnumerable<VMedication> medications)
        {
            return medications.SelectMany(Translate);
        }

        public IEnumerable<EventRef> Translate(VMedication medication)
        {
            if (!medication.IsValid())
            {
                yield break;
            }

            var rxnormCode = codeSetService.GetCodeSetByCode(medication.RxNorm, new[] { "2.16.840.1.113883.6.88" });
            // A medication whose RxNorm code does not resolve is dropped without any event.
            if (rxnormCode == null)
            {
                yield break;
            }
            Cqm.Models.Vsac.CodeRootRef medRoute = null;
            // The route lookup is skipped when no route code is present, which leaves the event
            // without a route code.
            if (!string.IsNullOrEmpty(medication.RouteSNOMED))
            {
                medRoute = codeSetService.GetCodeSetByCode(medication.RouteSNOMED, new[] { "2.16.840.1.113883.6.96" });
            }
            foreach (var qdmCategory in rxnormCode.QdmCategories)
            {
                if (qdmCategory == "Medication")
                {
                    var translatedMed = TranslateMedication(medication, rxnormCode);
                    if (translatedMed != null)
                    {
                        if (medRoute != null)
                        {
                            translatedMed.RouteCode = CodeSetHelpers.CreateCodeSetRef(medRoute);
                        }
                        yield return translatedMed;
                    }
                }
            }
        }

        private MedicationRef TranslateMedication(VMedication vmed, Cqm.Models.Vsac.CodeRootRef code)
        {
            // Check if medication is an outside medication not discontinued.  QRDA spec (v5.2.0) says start date required for outside meds.
            MedicationRef med = null;
            if (IsOutsideMedicationAndActive(vmed))
            {
                // The end date comes from the medication's High value, and the order id is passed
                // along.
                med = CodeSetHelpers.CreateMedicationActive(vmed, code, vmed.High, vmed.OrderId);
            }

            // Check if medication is "Fibrinolytic Therapy (TNK, tPA) Received" data element (based on value set)
            if (med == null && IsFibrinolyticTherapy(code))
            {
                // A null Visit yields no AMI, so this case is skipped. Only the first fibrinolytic
                // AMI record on the visit is used.
                var ami = vmed.Visit?.VAmis.FirstOrDefault(ami => ami.IsFibrinolytic());
                if (ami != null)
                {
                    // The initiation time is preferred and the entered time is the fallback. Both
                    // may be absent.
                    var admissionTime = ami.FibrinolyticTherapyInitiated.HasValue ? ami.FibrinolyticTherapyInitiated : ami.FibrinolyticTherapyEntered;
                    med = CodeSetHelpers.CreateMedicationAdministered(vmed, code, admissionTime);
                }
            }

            // Check if prescription medication.
            if (med == null && vmed.Prescription != null)
            {
                var prescription = vmed.Prescription;

                // Check medications "Administered in Clinic."
                if (IsAdministeredInClinic(prescription))
                {
                    med = CodeSetHelpers.CreateMedicationAdministered(vmed, code);
                }

                if (med == null && prescription.IsActive())
                {
                    // Some prescriptions were given a '2099' date (for some reason), so make those end dates null.
                    var endDateTime = prescription.ExpirationDate.Year == 2099 ? (DateTime?)null : prescription.ExpirationDate;
                    med = CodeSetHelpers.CreateMedicationActive(vmed, code, endDateTime, vmed.OrderId);
                }

                if (med == null)
                {
                    // Just a normal prescription, but not an outside one.
                    med = CodeSetHelpers.CreateMedicationOrder(vmed, code);
                }
            }
         
            // Default to "just a normal prescription".
            if (med == null)
            {
                // Reached only when there is no prescription and neither of the first two cases
                // applied.
                med = CodeSetHelpers.CreateMedicationActive(vmed, code, vmed.High, vmed.OrderId);
            }

            // Add additional prescription properties.
            if (vmed.Prescription != null)
            {
                // Applied to whichever branch built the event, including the outside and
                // fibrinolytic cases, whenever a prescription exists. Refills is converted through
                // ToNumber before being turned into text.
                med.DaysSupply = vmed.Prescription.Supply;
                med.RepeatNumber = vmed.Prescription.Refills.ToNumber().ToString();
                med.Supply = vmed.Prescription.Quantity;
                med.Dosage = vmed.Prescription.Dosage;
            }

            return med;
        }

        private static bool IsAdministeredInClinic(Prescription prescription)
        {
            // Matches the remark exactly, ignoring case. Null remarks never match.
            return prescription.Remarks != null && prescription.Remarks.Equals("Administered in Clinic.", StringComparison.InvariantCultureIgnoreCase);
        }

        private static bool IsFibrinolyticTherapy(Cqm.Models.Vsac.CodeRootRef code)
        {
            return code.ValueSets.Contains("2.16.840.1.113883.3.666.5.736");
        }

        private static bool IsOutsideMedicationAndActive(VMedication vmed)
        {
            return vmed.IsOutsideMedication() && !vmed.IsDiscontinued();
        }
    }
}
