/*
 * Translates valid measurements into events. SNOMED and LOINC codes are resolved, codes in the
 * attribute or general categories are set aside, and each remaining code yields one event per QDM
 * category it carries, choosing among assessment, intervention, physical exam, diagnostic study,
 * diagnosis or procedure. The first set-aside attribute serves as the result, or the result code,
 * for assessments and interventions. Raw values go through GetResultRef and then get pound
 * conversion, blood pressure splitting or gestation-week parsing, depending on the measurement
 * type and value set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Extractor.Core.Domain;
using Extractor.Core.Services;
using Extractor.Core.Transforms;
using Cqm.Services;
using Cqm.Models.Vsac;
using FluentDateTime;
using System.Text.RegularExpressions;

namespace Extractor.Core.Translators
{
	public class MeasurementTranslator : IVisitTranslator<VMeasurement>
	{
		private readonly ICodeSetService codeSetService;
		private readonly IMeasurementTypeService measurementTypeService;

		/// <summary>
		/// These value sets decide whether a Problem-category code yields a diagnosis; other
		/// Problem codes yield nothing.
		/// </summary>
		private const string AssessmentPerformed_AbnormalPresentation = "2.16.840.1.113762.1.4.1045.105";
		private const string Diagnosis_20to42PlusWeeks = "2.16.840.1.113762.1.4.1110.67";

		public MeasurementTranslator(ICodeSetService codeSetService, IMeasurementTypeService measurementTypeService)
		{
			this.codeSetService = codeSetService;
			this.measurementTypeService = measurementTypeService;
		}

		public IEnumerable<EventRef> Translate(IEnumerable<VMeasurement> measurements)
		{
			return measurements.SelectMany(Translate);
		}

		public IEnumerable<EventRef> Translate(VMeasurement measurement)
		{
			if (!measurement.IsValid())
			{
				yield break;
			}

			//For newborn patients only, include LOINC 76516-4 (Estimated Gestational Age) as part of the code set for measurement 49051-6 (Gestational Age).
			if (measurement.Loincs != null
				&& measurement.Loincs.Count > 0
				&& measurement.Loincs.Contains(CodeSets.EstimatedGestationalAge) && !measurement.Loincs.Contains(CodeSets.GestationalAgeAtBirth) && measurement.AgeInYear <= 2)
			{
				// This adds to the measurement's own LOINC list, so the change stays visible to
				// the caller after enumeration.
				measurement.Loincs.Add(CodeSets.GestationalAgeAtBirth);
			}

			var snomed = codeSetService.GetCodeSetByCode(measurement.Snomeds, new[] { CodeSystems.SNOMED });
			var loinc = codeSetService.GetCodeSetByCode(measurement.Loincs, new[] { CodeSystems.LOINC });
			var codes = snomed.Union(loinc).ToList();
			var attributeList = new List<CodeRootRef>();
			var attributes = codes.Where(x => x.QdmCategories.Any(a => a == QdmCategoryType.Attribute || a == QdmCategoryType.General)).ToList();
			attributes.ForEach(x => attributeList.Add(x));
			CodeRootRef? attribute = attributeList.FirstOrDefault();
			// Attribute and general codes are skipped here, so they never produce events of their
			// own.
			foreach (var code in codes.Except(attributeList))
			{
				foreach (var cat in code.QdmCategories)
				{
					switch (cat)
					{
						case QdmCategoryType.Assessment:
							{
								yield return TranslateAssessmentPerformed(measurement, attribute, code);
								break;
							}
						case QdmCategoryType.Intervention:
							yield return measurement.CreateInterventionPerformed(code, attribute, measurement.Provider.CreateProviderRef());
							break;

						case QdmCategoryType.PhysicalExam:
							yield return TranslatePhysicalExam(measurement, code);
							break;

						case QdmCategoryType.DiagnosticStudy:
							// Diagnostic studies get the parsed raw value with the unit for this
							// measurement type, without the pound or blood pressure handling.
							yield return measurement.CreateDiagnosticStudyPerformed(code, GetResultRef(measurement.Value, measurementTypeService.GetMeasurementTypeUnit(measurement.TypeCode)));
							break;

						//Used for CMS909 and CMS910 only
						case QdmCategoryType.Problem:
							if (code.ValueSets.Contains(AssessmentPerformed_AbnormalPresentation) ||
								code.ValueSets.Contains(Diagnosis_20to42PlusWeeks))
							{
								yield return measurement.CreateDiagnosisRef(code);
							}
							break;
						case QdmCategoryType.Procedure:
							yield return measurement.CreateProcedurePerformed(code);
							break;


						//An Attribute Category on the code should not generate a clinical statement
						case QdmCategoryType.Attribute:
							break;

					}
				}
			}

		}
		/// <summary>
		/// Picks the assessment result in one of three ways. An attribute with no raw value makes
		/// the attribute itself the result. A raw value is parsed, converted and tagged with the
		/// attribute code if one exists. With neither, the result stays null.
		/// </summary>
		private EventRef TranslateAssessmentPerformed(VMeasurement measurement, CodeRootRef? attribute, CodeRootRef code)
		{
			ResultRef? result = null;
			if (attribute != null && string.IsNullOrEmpty(measurement.Value))
			{
				result = attribute.CreateResultRef();
			}
			else if (!string.IsNullOrEmpty(measurement.Value))
			{
				result = GetResultRef(measurement.Value, measurementTypeService.GetMeasurementTypeUnit(measurement.TypeCode));

				//If Weight is in lb, convert to g and make ResultType = "PQ"
				if (measurement.TypeCode == CodeSets.MeasurementTypeCode.Weight && !string.IsNullOrEmpty(measurement.Value))
				{
					// Example: a value of "2" in lb becomes 2 × 453.59237 = 907.18474, stored as
					// "907.18" with unit g. Values that fail to parse keep the result from
					// GetResultRef.
					var mUnits = measurementTypeService.GetMeasurementTypeUnit(measurement.TypeCode);
					if (mUnits != null && mUnits.Equals("lb", StringComparison.InvariantCultureIgnoreCase))
					{
						if (double.TryParse(measurement.Value, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var weight))
						{
							// ReSharper disable once PossibleInvalidOperationException
							weight *= 453.59237;
							// ReSharper disable once PossibleInvalidOperationException
							result!.Value = Math.Round((double)weight, 2).ToString(System.Globalization.CultureInfo.InvariantCulture);
							result!.Unit = "g";
							result!.ResultType = "PQ";
						}
					}
				}

				//CMS 138 Assessment Pregnancy must be a Gestation Period
				if (code.ValueSets.Contains("2.16.840.1.113762.1.4.1045.26"))
				{
					// When the value parses as fractional weeks, this replaces the earlier result,
					// including any weight conversion, with a PQ in weeks formatted to at most
					// four decimals; otherwise the earlier result stands.
					var result2 = TranslatorExtensions.FractionalWeekStringToDouble(measurement.Value);
					if (result2 != null)
					{
						result = CodeSetHelpers.CreateResultRef("PQ", ((double)result2).ToString("##.####", System.Globalization.CultureInfo.InvariantCulture), "weeks");
					}
				}


				// The attribute's code is copied with a fresh value set list, so later edits to
				// either list do not affect the other.
				if (attribute != null)
				{
					result!.Code = new CodeSetRef
					{
						Code = attribute.Code,
						CodeSystem = attribute.CodeSystem,
						ValueSets = new List<string>(attribute.ValueSets)
					};
				}
			}

			return measurement.CreateAssessmentPerformed(code, result, measurement.Provider.CreateProviderRef());
		}

		/// <summary>
		/// Builds the physical exam result from the raw value, then narrows it for blood pressure
		/// and converts pounds to grams for weight, as in the assessment path.
		/// </summary>
		private EventRef TranslatePhysicalExam(VMeasurement msr, CodeRootRef code)
		{
			var units = measurementTypeService.GetMeasurementTypeUnit(msr.TypeCode);
			var result = GetResultRef(msr.Value, units);

			string[] bpMeasurements;
			if (msr.TypeCode == CodeSets.MeasurementTypeCode.BloodPressure && !string.IsNullOrEmpty(msr.Value))
			{
				// Example: "120/80" gives "120" for the systolic code and "80" for the diastolic
				// code; other codes keep the full parsed value.
				bpMeasurements = msr.Value.Split('/');
				switch (code.Code)
				{
					case CodeSets.SystolicBloodPressure:
						result.Value = bpMeasurements[0];
						result.ResultType = "PQ";
						break;
					case CodeSets.DiastolicBloodPressure:
						// A value with no "/" holds no diastolic reading, so the exam gets no result.
						if (bpMeasurements.Length < 2)
						{
							result = null;
							break;
						}
						result.Value = bpMeasurements[1];
						result.ResultType = "PQ";
						break;
				}
			}

			//If Weight is in lb, convert to g and make ResultType = "PQ"
			if (msr.TypeCode == CodeSets.MeasurementTypeCode.Weight &&
				!string.IsNullOrEmpty(msr.Value) &&
				units != null &&
				units.Equals("lb", StringComparison.InvariantCultureIgnoreCase))
			{
				if (double.TryParse(msr.Value, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var weight))
				{
					// ReSharper disable once PossibleInvalidOperationException
					weight *= 453.59237;
					// ReSharper disable once PossibleInvalidOperationException
					result.Value = Math.Round((double)weight, 2).ToString(System.Globalization.CultureInfo.InvariantCulture);
					result.Unit = "g";
					result.ResultType = "PQ";
				}
			}

			return msr.CreatePhysicalExamPerformed(code, result, msr.Provider.CreateProviderRef());
		}

		/// <summary>
		/// Trims the value, strips leading '&gt;', '&lt;' and '=', and turns commas into dots
		/// before choosing a type. Example: " &gt;=7,5" becomes "7.5", which parses as a decimal
		/// and gives a PQ result, while "positive" fails parsing and gives an ST result with the
		/// same units. A null or empty value gives an empty ST result.
		/// </summary>
		private ResultRef GetResultRef(string value, string? units)
		{
			ResultRef result;

			var val = string.IsNullOrEmpty(value) ? string.Empty : value.Trim().TrimStart('>', '<', '=');

			if (val.Contains(","))
			{
				val = val.Replace(",", ".");
			}

			//physical quantity
			if (Regex.IsMatch(val, @"/^\d*\.?\d*$/"))
			{
				result = CodeSetHelpers.CreateResultRef("PQ", val, units);
			}
			else if (decimal.TryParse(val, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var number))
			{
				result = CodeSetHelpers.CreateResultRef("PQ", number.ToString(System.Globalization.CultureInfo.InvariantCulture), units);
			}
			else
			{
				//string
				result = CodeSetHelpers.CreateResultRef("ST", val, units);
			}

			return result;
		}
	}
}
