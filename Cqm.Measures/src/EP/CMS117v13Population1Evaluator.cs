/*
 * Decides, for one patient and measurement period, whether the patient enters this population, is
 * excluded from the denominator, and meets the numerator for a set of childhood immunizations.
 * PatientPopulation builds a CMS117v13Query from the patient and period and stores it in the Query
 * field. DenominatorExclusion and Numerator read only that stored query, so PatientPopulation must
 * run first for each patient. The query derives date windows from the birth date and gathers
 * matching immunizations and procedures inside those windows. It counts doses either by distinct
 * date or by one-day spacing, and checks diagnoses that stand in for doses or exclude the patient;
 * most of its lists and windows are built on first access and cached for the life of the query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
	/// <summary>
	/// Evaluator whose three overrides each set one flag on the LogicResult to 1 when their
	/// condition holds and leave the result untouched otherwise; nothing here resets a flag.
	/// </summary>
	public class CMS117v13Population1Evaluator : LogicEvaluator
	{
		#region ValueSets
		/// <summary>
		/// Dotted identifiers are passed to HasActivity as value sets. Most bare codes are matched
		/// through HasActivityCode or through the second array of the two-array HasActivity
		/// overload; the Hib anaphylaxis code is the exception and goes to HasActivity alone.
		/// </summary>
		private const string Diagnosis_AnaphylacticReactionToDTaPVaccine = "2.16.840.1.113883.3.464.1003.199.12.1031";
		private const string Diagnosis_AnaphylaxisCausedByVaccineContainingHumanAlphaherpesVirus3AntigenDisorderCode = "471341000124104";
		private const string Diagnosis_AnaphylaxisCausedByVaccineProductContainingHepatitisAVirusAntigenCode = "471311000124103";
		private const string Diagnosis_AnaphylaxisCausedByVaccineProductContainingHumanPoliovirusAntigenCode = "471321000124106";
		private const string Diagnosis_AnaphylaxisCausedByVaccineProductContainingInfluenzaVirusAntigenCode = "471361000124100";
		private const string Diagnosis_AnaphylaxisCausedByVaccineProductContainingMeaslesMorbillivirusAndMumpsOrthorubulavirusAndRubellaVirusAntigensCode = "471331000124109";
		private const string Diagnosis_AnaphylaxisCausedByVaccineProductContainingStreptococcusPneumoniaeAntigenCode = "471141000124102";
		private const string Diagnosis_AnaphylaxisCausedByVaccineProductContainingOnlyHaemophilusInfluenzaeTypeBVaccineDisorderCode = "433621000124101";
		private const string Diagnosis_AnaphylaxisCausedByVaccineProductContainingHepatitisBVirusAntigenDisorderCode = "428321000124101";
		private const string Diagnosis_AnaphylaxisCausedByRotavirusVaccineDisorderCode = "428331000124103"; //Anaphylaxis Caused by Rotavirus Vaccine Disorder SNOMEDCT:428331000124103
		private const string Diagnosis_DisordersoftheImmuneSystem = "2.16.840.1.113883.3.464.1003.120.12.1001";
		private const string Diagnosis_EncephalitisDuetoDiphtheriaTetanusPertussisVaccine = "2.16.840.1.113883.3.464.1003.1164";
		private const string Diagnosis_HepatitisA = "2.16.840.1.113883.3.464.1003.110.12.1024";
		private const string Diagnosis_HepatitisB = "2.16.840.1.113883.3.67.1.101.1.269";
		private const string Diagnosis_HIV = "2.16.840.1.113883.3.464.1003.120.12.1003";
		private const string Diagnosis_Intussusception = "2.16.840.1.113883.3.464.1003.199.12.1056";
		private const string Diagnosis_MalignantNeoplasmofLymphaticAndHematopoieticTissue = "2.16.840.1.113883.3.464.1003.108.12.1009";
		private const string Diagnosis_Measles = "2.16.840.1.113883.3.464.1003.110.12.1053";
		private const string Diagnosis_Mumps = "2.16.840.1.113883.3.464.1003.110.12.1032";
		private const string Diagnosis_Rubella = "2.16.840.1.113883.3.464.1003.110.12.1037";
		private const string Diagnosis_SevereCombinedImmunodeficiency = "2.16.840.1.113883.3.464.1003.120.12.1007";
		private const string Diagnosis_VaricellaZoster = "2.16.840.1.113883.3.464.1003.110.12.1039";

		/// <summary>
		/// The six value sets and one code used together by QualifyingEncounters; an encounter
		/// matching any one of them qualifies.
		/// </summary>
		private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
		private const string EncounterPerformed_OfficeOtherOutpatient_Code = "99211";
		private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
		private const string EncounterPerformed_VirtualEncounter = "2.16.840.1.113883.3.464.1003.101.12.1089";
		private const string EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1024";
		private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1022";
		private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";

		/// <summary>
		/// Each immunization constant is paired with the procedure constant of the same vaccine in
		/// a call to GetImmunizationsOrProceduresDuring, so both record kinds count as doses.
		/// </summary>
		private const string ImmunizationAdministered_DTaPVaccine = "2.16.840.1.113883.3.464.1003.196.12.1214";
		private const string ImmunizationAdministered_HepatitisAVaccine = "2.16.840.1.113883.3.464.1003.196.12.1215";
		private const string ImmunizationAdministered_HepatitisBVaccine = "2.16.840.1.113883.3.464.1003.196.12.1216";
		private const string ImmunizationAdministered_HiBVaccine3 = "2.16.840.1.113883.3.464.1003.110.12.1083";
		private const string ImmunizationAdministered_HiBVaccine4 = "2.16.840.1.113883.3.464.1003.110.12.1085";
		private const string ImmunizationAdministered_InactivatedPolioVaccineIPV = "2.16.840.1.113883.3.464.1003.196.12.1219";
		private const string ImmunizationAdministered_ChildInfluenzaVaccine = "2.16.840.1.113883.3.464.1003.196.12.1218";
		private const string ImmunizationAdministered_InfluenzaVirusLaivVaccine = "2.16.840.1.113883.3.464.1003.110.12.1087";
		private const string ImmunizationAdministered_MeaslesMumpsRubellaMMRVaccine = "2.16.840.1.113883.3.464.1003.196.12.1224";
		private const string ImmunizationAdministered_PneumococcalConjugateVaccine = "2.16.840.1.113883.3.464.1003.196.12.1221";
		private const string ImmunizationAdministered_RotavirusLiveMonovalentVaccineCode = "119"; // Rotavirus, live, monovalent vaccine 119
		private const string ImmunizationAdministered_RotavirusVaccine3DoseSchedule = "2.16.840.1.113883.3.464.1003.196.12.1223";
		private const string ImmunizationAdministered_VaricellaZosterVaccineVZV = "2.16.840.1.113883.3.464.1003.196.12.1170";

		private const string ProcedurePerformed_DTaPVaccineAdministered = "2.16.840.1.113883.3.464.1003.110.12.1022";
		private const string ProcedurePerformed_HepatitisAVaccineAdministered = "2.16.840.1.113883.3.464.1003.110.12.1041";
		private const string ProcedurePerformed_HepatitisBVaccineAdministered = "2.16.840.1.113883.3.464.1003.110.12.1042";
		private const string ProcedurePerformed_HiBVaccine3Administered = "2.16.840.1.113883.3.464.1003.110.12.1084";
		private const string ProcedurePerformed_HiBVaccine4Administered = "2.16.840.1.113883.3.464.1003.110.12.1086";
		private const string ProcedurePerformed_InactivatedPolioVaccineIPVAdministered = "2.16.840.1.113883.3.464.1003.110.12.1045";
		private const string ProcedurePerformed_IntroductionOfSerumToxoidAndVaccineIntoMusclePercutaneousApproachCode = "3E0234Z"; //Introduction of Serum, Toxoid and Vaccine into Muscle, Percutaneous Approach
		private const string ProcedurePerformed_ChildInfluenzaVaccineAdministered = "2.16.840.1.113883.3.464.1003.110.12.1044";
		private const string ProcedurePerformed_InfluenzaVirusLaivVaccineAdministered = "2.16.840.1.113883.3.464.1003.110.12.1088";
		private const string ProcedurePerformed_MeaslesMumpsRubellaVaccineAdministered = "2.16.840.1.113883.3.464.1003.110.12.1031";
		private const string ProcedurePerformed_PneumococcalConjugateVaccineAdministered = "2.16.840.1.113883.3.464.1003.110.12.1046";
		private const string ProcedurePerformed_RotavirusVaccine2DoseScheduleAdministered = "2.16.840.1.113883.3.464.1003.110.12.1048";
		private const string ProcedurePerformed_RotavirusVaccine3DoseScheduleAdministered = "2.16.840.1.113883.3.464.1003.110.12.1047";
		private const string ProcedurePerformed_VaricellaZosterVaccineVZVAdministered = "2.16.840.1.113883.3.464.1003.110.12.1040";
		#endregion


		/// <summary>
		/// Query stays null after construction and is only assigned in PatientPopulation.
		/// </summary>
		public CMS117v13Population1Evaluator()
		{
			Name = "Population1";
		}

		/// <summary>
		/// Reads Query, so calling it before PatientPopulation on this instance throws a
		/// NullReferenceException. The || chain stops at the first true check, so the hospice test
		/// runs first and later diagnosis scans are skipped once any exclusion is found. Every
		/// diagnosis check looks at diagnoses starting between birth and the end of the second
		/// birthday, not at the measurement period.
		/// </summary>
		public override void DenominatorExclusion(Cqm.Models.Core.MeasureSubject subject, Cqm.Models.Core.PatientRoot patient, Cqm.Models.Core.MeasurementPeriod period, Cqm.Models.Core.LogicResult result)
		{
			if (
				patient.HasHospice(period) ||
				Query.HasSevereCombinedImmunodeficiency ||
				Query.HasImmunodeficiency ||
				Query.HasHiv ||
				Query.HasLymphoreticularCancerMultipleMyelomaOrLeukemia ||
				Query.HasIntussesception
			)
			{
				result.SetDenominatorExclusion(1);
			}
		}

		/// <summary>
		/// Ten antigen groups are joined with &amp;&amp;, and each group passes by either a dose
		/// count in its own window or a diagnosis in the first two years that stands in for the
		/// doses. MMR can also pass when measles, mumps and rubella diagnoses are all present, Hep
		/// B through the newborn procedure counted as a dose, and influenza through the LAIV route.
		/// Because &amp;&amp; short-circuits, the first failing group stops evaluation and later
		/// dose lists are never built. Example: every group met except one influenza dose and no
		/// influenza diagnosis leaves the numerator unset.
		/// </summary>
		public override void Numerator(Cqm.Models.Core.MeasureSubject subject, Cqm.Models.Core.PatientRoot patient, Cqm.Models.Core.MeasurementPeriod period, Cqm.Models.Core.LogicResult result)
		{
			if (
				(Query.HasFourDtapVaccinations || Query.HasDtapNumeratorInclusionConditions) &&
				(Query.HasThreePolioVaccinations || Query.HasPolioNumeratorInclusionConditions) &&
				(Query.HasOneMmrVaccination || Query.HasMmrNumeratorInclusionConditions || (Query.HasMeaslesIndicators && Query.HasMumpsIndicators && Query.HasRubellaIndicators)) &&
				(Query.HasAppropriateNumberOfHibImmunizations || Query.HasHibNumeratorInclusionConditions) &&
				(Query.HasThreeHepatitisBVaccinations || Query.MeetsHepBVaccinationRequirement || Query.HasHepatitisBNumeratorInclusionConditions) &&
				(Query.HasOneChickenPoxVaccination || Query.HasVaricellaZosterNueratorInclusionConditions) &&
				(Query.HasFourPneumococcaConjugateVaccinations || Query.HasPneumococcalConjugateNumeratorInclusionConditions) &&
				(Query.HasOneHepatitisAVaccination || Query.HasHepatitisANumeratorInclusionConditions) &&
				(Query.HasAppropriateNumberOfRotavirusImmunizations || Query.HasRotavirusNumeratorInclusionConditions) &&
				(Query.HasTwoInfluenzaVaccinations || Query.HasTwoInfluenzaVaccinationsIncludingOneLaivVaccination || Query.HasInfluenzaNumeratorInclusionConditions)
			)
			{
				result.SetNumerator(1);
			}
		}

		/// <summary>
		/// Must run before DenominatorExclusion and Numerator for the same patient, since it is the
		/// only place Query is assigned.
		/// </summary>
		public override void PatientPopulation(Cqm.Models.Core.MeasureSubject subject, Cqm.Models.Core.MeasureScoring calculation, Cqm.Models.Core.PatientRoot patient, Cqm.Models.Core.MeasurementPeriod period, Cqm.Models.Core.LogicResult result)
		{
			// A fresh query per call discards the cached lists and windows of the previous
			// patient; reusing the old one would mix two patients' data.
			Query = new CMS117v13Query(patient, period);

			// AgeAtEnd must equal exactly 2, so ages 1 and 3 both fail. Reading Count forces
			// QualifyingEncounters to be built and cached on this query.
			if (
				patient.AgeAtEnd(period) == 2 &&
				Query.QualifyingEncounters.Count > 0
			)
			{
				result.SetPatientPopulation(1);
			}
		}

		/// <summary>
		/// Shared between the three overrides; it holds the last patient given to
		/// PatientPopulation.
		/// </summary>
		CMS117v13Query Query = null;
		/// <summary>
		/// Per-patient query built on EncounterQuery, whose inherited _patient, _encounters and
		/// _period supply all data read here. BirthDate anchors every date window, and the cached
		/// properties assume neither the patient nor BirthDate changes after the first access.
		/// </summary>
		class CMS117v13Query : Cqm.Measures.Utils.EncounterQuery
		{
			public DateTime BirthDate;

			public CMS117v13Query(Cqm.Models.Core.PatientRoot patient, Cqm.Models.Core.MeasurementPeriod period) : base(patient, period)
			{
				// Every window below is an offset of this value; since windows are cached,
				// changing BirthDate after one is read would leave that window stale.
				BirthDate = patient.Birth.EffectiveTime.Low.Date; // default time 00:00:00.000 is already set from Low()
			}

			public List<EncounterRef> QualifyingEncounters
			{
				get
				{
					// Keeps encounters that fall During the period and match any value set in the
					// first array or the code in the second. The list is built once, and later
					// calls return the same instance, so a caller that modifies it changes the
					// cache.
					return _qualifyingEncounters ?? (_qualifyingEncounters = new List<EncounterRef>(_encounters.Where(enc => enc.During(_period) && enc.HasActivity(new string[] {
							EncounterPerformed_OfficeVisit,
							EncounterPerformed_HomeHealthcareServices,
							EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17,
							EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17,
							EncounterPerformed_VirtualEncounter,
							EncounterPerformed_TelephoneVisits},
							new string[] {
							EncounterPerformed_OfficeOtherOutpatient_Code
						}))));
				}
			}

			// Calculated from birth to the end of the seventh day after birth
			public DateRangeRef FirstWeek
			{
				get
				{
					// Example: birth on Mar 1 gives low Mar 1 00:00 and high Mar 8 after
					// EndOfDay(), so Mar 1 through Mar 8 are inside. Only
					// NewbornVaccineRequirement uses this window.
					if (_firstWeek == null)
						_firstWeek = new DateRangeRef
						(
							low: BirthDate,
							high: BirthDate.AddDays(7).EndOfDay()
						);
					return _firstWeek;
				}
			}

			// Calculated from birth to the end of the second birthday
			public DateRangeRef FirstTwoYears
			{
				get
				{
					// Used by every diagnosis check and the Hep B dose list. DateTime.AddYears
					// maps Feb 29 onto Feb 28 in a non-leap year, so a child born 2020-02-29 has a
					// high on 2022-02-28.
					if (_firstTwoYears == null)
						_firstTwoYears = new DateRangeRef
						(
							low: BirthDate,
							high: BirthDate.AddYears(2).EndOfDay()
						);
					return _firstTwoYears;
				}
			}

			// Calculated from the first birthday to the second birthday.
			public DateRangeRef FirstBirthdayToSecondBirthday
			{
				get
				{
					// Example: birth 2022-01-01 gives 2023-01-01 00:00 through 2024-01-01 after
					// EndOfDay(). Chickenpox, Hep A and MMR use this window, so a dose given the
					// day before the first birthday does not count for them.
					if (_firstBirthdayToSecondBirthday == null)
						_firstBirthdayToSecondBirthday = new DateRangeRef
						(
							low: BirthDate.AddYears(1),
							high: BirthDate.AddYears(2).EndOfDay()
						);
					return _firstBirthdayToSecondBirthday;
				}
			}

			// Calculated from 180 days after birth to the end of the second birthday
			public DateRangeRef Age180DaysTo2Years
			{
				get
				{
					// Example: birth 2022-01-01 plus 180 days gives a low of 2022-06-30. Only the
					// influenza dose list uses this window.
					if (_age180DaysTo2Years == null)
						_age180DaysTo2Years = new DateRangeRef
						(
							low: BirthDate.AddDays(180),
							high: BirthDate.AddYears(2).EndOfDay()
						);
					return _age180DaysTo2Years;
				}
			}

			// Calculated from 42 days after birth to the end of the second birthday
			public DateRangeRef Age42DaysTo2Years
			{
				get
				{
					// Example: birth 2022-01-01 plus 42 days gives a low of 2022-02-12. DTaP, Hib,
					// polio, pneumococcal and both rotavirus lists use this window.
					if (_age42DaysTo2Years == null)
						_age42DaysTo2Years = new DateRangeRef
						(
							low: BirthDate.AddDays(42),
							high: BirthDate.AddYears(2).EndOfDay()
						);
					return _age42DaysTo2Years;
				}
			}

			// Calculated as the whole day of the second birthday
			public DateRangeRef SecondBirthday
			{
				get
				{
					// Only HasLaivVaccination uses this single-day window.
					if (_secondBirthday == null)
						_secondBirthday = new DateRangeRef
						(
							low: BirthDate.AddYears(2),
							high: BirthDate.AddYears(2).EndOfDay()
						);
					return _secondBirthday;
				}
			}

			/// <summary>
			/// Each window stays null until its getter first runs and then keeps that instance.
			/// </summary>
			DateRangeRef _firstWeek = null;
			DateRangeRef _firstTwoYears = null;
			DateRangeRef _firstBirthdayToSecondBirthday = null;
			DateRangeRef _age180DaysTo2Years = null;
			DateRangeRef _age42DaysTo2Years = null;
			DateRangeRef _secondBirthday = null;

			List<EncounterRef> _qualifyingEncounters = null;

			/// <summary>
			/// Each dose-list backing field starts null and is filled by its getter through ??. An
			/// empty result is still a non-null list, so it is cached and not rescanned.
			/// </summary>
			List<ActivityRef> _dtapImmunizationsOrProcedures = null;
			public List<ActivityRef> DtapImmunizationsOrProcedures
			{
				get
				{
					return _dtapImmunizationsOrProcedures ??
						(_dtapImmunizationsOrProcedures = GetImmunizationsOrProceduresDuring(
								range: Age42DaysTo2Years,
								immunizationVsOrCode: ImmunizationAdministered_DTaPVaccine,
								procedureValueSet: ProcedurePerformed_DTaPVaccineAdministered
							)
						);
				}
			}

			List<ActivityRef> _hepatitisBImmunizationsOrProcedures = null;
			public List<ActivityRef> HepatitisBImmunizationsOrProcedures
			{
				get
				{
					// Unlike the other multi-dose lists, Hep B starts at birth, so a dose given in
					// the first 42 days still counts.
					return _hepatitisBImmunizationsOrProcedures ??
						(_hepatitisBImmunizationsOrProcedures = GetImmunizationsOrProceduresDuring(
								range: FirstTwoYears,
								immunizationVsOrCode: ImmunizationAdministered_HepatitisBVaccine,
								procedureValueSet: ProcedurePerformed_HepatitisBVaccineAdministered
							)
						);
				}
			}

			List<ActivityRef> _hib3DoseImmunizationsOrProcedures = null;
			public List<ActivityRef> Hib3DoseImmunizationsOrProcedures
			{
				get
				{
					return _hib3DoseImmunizationsOrProcedures ??
						(_hib3DoseImmunizationsOrProcedures = GetImmunizationsOrProceduresDuring(
								range: Age42DaysTo2Years,
								immunizationVsOrCode: ImmunizationAdministered_HiBVaccine3,
								procedureValueSet: ProcedurePerformed_HiBVaccine3Administered
							)
						);
				}
			}

			List<ActivityRef> _hib4DoseImmunizationsOrProcedures = null;
			public List<ActivityRef> Hib4DoseImmunizationsOrProcedures
			{
				get
				{
					return _hib4DoseImmunizationsOrProcedures ??
						(_hib4DoseImmunizationsOrProcedures = GetImmunizationsOrProceduresDuring(
								range: Age42DaysTo2Years,
								immunizationVsOrCode: ImmunizationAdministered_HiBVaccine4,
								procedureValueSet: ProcedurePerformed_HiBVaccine4Administered
							)
						);
				}
			}

			public List<ActivityRef> Hib3Or4DoseImmunizations
			{
				get
				{
					// Not cached: each access concatenates again into a new list. An activity
					// present in both source lists appears twice, which CountOfDistinctDates
					// collapses because both copies share a date.
					return Hib3DoseImmunizationsOrProcedures.Concat(Hib4DoseImmunizationsOrProcedures).ToList();
				}
			}

			List<ActivityRef> _influenzaImmunizationsOrProcedures = null;
			public List<ActivityRef> InfluenzaImmunizationsOrProcedures
			{
				get
				{
					// Influenza doses only count from 180 days after birth, a later start than the
					// other dose lists.
					return _influenzaImmunizationsOrProcedures ??
						(_influenzaImmunizationsOrProcedures = GetImmunizationsOrProceduresDuring(
								range: Age180DaysTo2Years,
								immunizationVsOrCode: ImmunizationAdministered_ChildInfluenzaVaccine,
								procedureValueSet: ProcedurePerformed_ChildInfluenzaVaccineAdministered
							)
						);
				}
			}

			List<ActivityRef> _pneumococcalConjugateImmunizationsOrProcedures = null;
			public List<ActivityRef> PneumococcalConjugateImmunizationsOrProcedures
			{
				get
				{
					return _pneumococcalConjugateImmunizationsOrProcedures ??
						(_pneumococcalConjugateImmunizationsOrProcedures = GetImmunizationsOrProceduresDuring(
								range: Age42DaysTo2Years,
								immunizationVsOrCode: ImmunizationAdministered_PneumococcalConjugateVaccine,
								procedureValueSet: ProcedurePerformed_PneumococcalConjugateVaccineAdministered
							)
						);
				}
			}

			List<ActivityRef> _polioImmunizationsOrProcedures = null;
			public List<ActivityRef> PolioImmunizationsOrProcedures
			{
				get
				{
					return _polioImmunizationsOrProcedures ??
						(_polioImmunizationsOrProcedures = GetImmunizationsOrProceduresDuring(
								range: Age42DaysTo2Years,
								immunizationVsOrCode: ImmunizationAdministered_InactivatedPolioVaccineIPV,
								procedureValueSet: ProcedurePerformed_InactivatedPolioVaccineIPVAdministered
							)
						);
				}
			}

			List<ActivityRef> _rotavirus2DoseImmunizationsOrProcedures = null;
			public List<ActivityRef> Rotavirus2DoseImmunizationsOrProcedures
			{
				get
				{
					// The immunization argument here is the bare code 119, not a value set. This
					// works because GetImmunizationsOrProceduresDuring tests both HasActivity and
					// HasActivityCode on immunizations.
					return _rotavirus2DoseImmunizationsOrProcedures ??
						(_rotavirus2DoseImmunizationsOrProcedures = GetImmunizationsOrProceduresDuring(
								range: Age42DaysTo2Years,
								immunizationVsOrCode: ImmunizationAdministered_RotavirusLiveMonovalentVaccineCode,
								procedureValueSet: ProcedurePerformed_RotavirusVaccine2DoseScheduleAdministered
							)
						);
				}
			}

			List<ActivityRef> _rotavirus3DoseImmunizationsOrProcedures = null;
			public List<ActivityRef> Rotavirus3DoseImmunizationsOrProcedures
			{
				get
				{
					return _rotavirus3DoseImmunizationsOrProcedures ??
						(_rotavirus3DoseImmunizationsOrProcedures = GetImmunizationsOrProceduresDuring(
								range: Age42DaysTo2Years,
								immunizationVsOrCode: ImmunizationAdministered_RotavirusVaccine3DoseSchedule,
								procedureValueSet: ProcedurePerformed_RotavirusVaccine3DoseScheduleAdministered
							)
						);
				}
			}

			List<ActivityRef> _rotavirus2Or3DoseImmunizations = null;
			public List<ActivityRef> Rotavirus2Or3DoseImmunizations
			{
				get
				{
					// Cached once, unlike Hib3Or4DoseImmunizations, which is rebuilt on every
					// access.
					return _rotavirus2Or3DoseImmunizations ??
						(_rotavirus2Or3DoseImmunizations = Rotavirus2DoseImmunizationsOrProcedures.Concat(Rotavirus3DoseImmunizationsOrProcedures).ToList());
				}
			}

			public ActivityRef NewbornVaccineRequirement
			{
				get
				{
					// Returns the first procedure with this code that starts in the first week, or
					// null when none does. Nothing is cached, so each access rescans all
					// procedures.
					return _patient.ProceduresPerformed.FirstOrDefault(pp => pp.HasActivityCode(ProcedurePerformed_IntroductionOfSerumToxoidAndVaccineIntoMusclePercutaneousApproachCode) && pp.StartsDuring(FirstWeek));
				}
			}

			public static int CountOfDistinctDates(IEnumerable<ActivityRef> activities)
			{
				// Counts calendar dates, not doses. Example: doses at 09:00 and 17:00 on the same
				// day, plus one the next day, give 2.
				return activities.Select(x => x.EffectiveTime.Low.Date).Distinct().Count();
			}

			/// <summary>
			/// Counts events whose starts are at least one full day apart, and returns 0 for an
			/// empty input. Example: starts at Jan 1 08:00, Jan 1 20:00 and Jan 2 09:00 give 2. The
			/// 20:00 event is only 0.5 day after the counted 08:00 event, while Jan 2 09:00 is 1.04
			/// days after it.
			/// </summary>
			public static int CountOfOneDayOrMoreBetween(IEnumerable<EventRef> activities)
			{
				// Sorting by start lets a single forward pass compare each event with the last one
				// counted.
				var orderedEvents = activities.OrderBy(e => e.EffectiveTime.Low).ToArray();
				if (orderedEvents.Length == 0) { return 0; }

				// The earliest event always counts.
				int count = 1;

				EventRef prevEvent = orderedEvents.First();

				for (int i = 1; i < orderedEvents.Length; ++i)
				{
					EventRef currEvent = orderedEvents[i];
					// prevEvent moves only when an event is counted, so a skipped event never
					// becomes the new reference point.
					if (OneDayOrMoreBetweenStart(currEvent, prevEvent))
					{
						++count;
						prevEvent = currEvent;
					}
				}
				return count;
			}

			public static bool OneDayOrMoreBetweenStart(EventRef eventA, EventRef eventB)
			{
				// Math.Abs makes argument order irrelevant, and an exact 24-hour gap gives
				// TotalDays of 1, which counts.
				return Math.Abs((eventA.EffectiveTime.Low - eventB.EffectiveTime.Low).TotalDays) >= 1;
			}

			/// <summary>
			/// Immunizations match when immunizationVsOrCode is either a value set or a code, while
			/// procedures match by value set only. Union drops items that compare equal under the
			/// default comparer. The start-date filter is applied to both sources after they are
			/// merged. Each call builds a new list.
			/// </summary>
			private List<ActivityRef> GetImmunizationsOrProceduresDuring(DateRangeRef range, string immunizationVsOrCode, string procedureValueSet)
			{
				return new List<ActivityRef>(
					_patient.ImmunizationAdministered.Where(ia => ia.HasActivity(immunizationVsOrCode) || ia.HasActivityCode(immunizationVsOrCode))
					.Union(_patient.ProceduresPerformed.Where(pp => pp.HasActivity(procedureValueSet)))
					.Where(x => x.StartsDuring(range))
				);
			}

			public bool HasAppropriateNumberOfHibImmunizations
			{
				get
				{
					// Any 4-dose-series record switches the rule to 4 distinct dates across both
					// series. Example: two 3-dose and two 4-dose records on four different dates
					// pass. With no 4-dose record, 3 distinct dates of 3-dose records are enough.
					if (Hib4DoseImmunizationsOrProcedures.Count > 0)
					{
						return CountOfDistinctDates(Hib3Or4DoseImmunizations) >= 4;
					}
					else
					{
						return CountOfDistinctDates(Hib3DoseImmunizationsOrProcedures) >= 3;
					}

				}
			}

			public bool HasAppropriateNumberOfRotavirusImmunizations
			{
				get
				{
					// Any 3-dose-series record switches the rule to 3 distinct dates across both
					// series. Example: one 2-dose and one 3-dose record give only 2 dates and
					// fail. Without 3-dose records, 2 distinct dates of 2-dose records pass.
					if (Rotavirus3DoseImmunizationsOrProcedures.Count > 0)
					{
						return CountOfDistinctDates(Rotavirus2Or3DoseImmunizations) >= 3;
					}
					else
					{
						return CountOfDistinctDates(Rotavirus2DoseImmunizationsOrProcedures) >= 2;
					}
				}
			}

			public bool HasDtapNumeratorInclusionConditions
			{
				get
				{
					// Either of the two diagnosis value sets, starting in the first two years,
					// stands in for the four DTaP doses.
					return _patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_AnaphylacticReactionToDTaPVaccine, Diagnosis_EncephalitisDuetoDiphtheriaTetanusPertussisVaccine) && d.StartsDuring(FirstTwoYears));
				}
			}

			public bool HasFourDtapVaccinations
			{
				get
				{
					// Doses under a day apart count once, so four records on two days give at most
					// 2.
					return CountOfOneDayOrMoreBetween(DtapImmunizationsOrProcedures) >= 4;
				}
			}

			public bool HasFourPneumococcaConjugateVaccinations
			{
				get
				{
					return CountOfOneDayOrMoreBetween(PneumococcalConjugateImmunizationsOrProcedures) >= 4;
				}
			}

			public bool HasHepatitisANumeratorInclusionConditions
			{
				get
				{
					// The first array holds the Hep A value set and the second the anaphylaxis
					// code; a match on either, starting in the first two years, stands in for the
					// dose.
					return _patient.Diagnosis.Any(d => d.HasActivity(new string[] { Diagnosis_HepatitisA }, new string[] { Diagnosis_AnaphylaxisCausedByVaccineProductContainingHepatitisAVirusAntigenCode }) && d.StartsDuring(FirstTwoYears));
				}
			}

			public bool HasHepatitisBNumeratorInclusionConditions
			{
				get
				{
					return _patient.Diagnosis.Any(d => d.HasActivity(new string[] { Diagnosis_HepatitisB }, new string[] { Diagnosis_AnaphylaxisCausedByVaccineProductContainingHepatitisBVirusAntigenDisorderCode }) && d.StartsDuring(FirstTwoYears));
				}
			}

			public bool HasHibNumeratorInclusionConditions
			{
				get
				{
					// The bare anaphylaxis code is passed to the single-argument HasActivity here,
					// not HasActivityCode.
					return _patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_AnaphylaxisCausedByVaccineProductContainingOnlyHaemophilusInfluenzaeTypeBVaccineDisorderCode) && d.StartsDuring(FirstTwoYears));
				}
			}

			public bool HasHiv
			{
				get
				{
					// This check and the other diagnosis checks read by DenominatorExclusion all
					// look only at diagnoses starting in FirstTwoYears.
					return _patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_HIV) && d.StartsDuring(FirstTwoYears));
				}
			}

			public bool HasImmunodeficiency
			{
				get
				{
					return _patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_DisordersoftheImmuneSystem) && d.StartsDuring(FirstTwoYears));
				}
			}

			public bool HasInfluenzaNumeratorInclusionConditions
			{
				get
				{
					// Matched through HasActivityCode because the constant is a bare code rather
					// than a value set.
					return _patient.Diagnosis.Any(d => d.HasActivityCode(Diagnosis_AnaphylaxisCausedByVaccineProductContainingInfluenzaVirusAntigenCode) && d.StartsDuring(FirstTwoYears));
				}
			}

			public bool HasIntussesception
			{
				get
				{
					return _patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_Intussusception) && d.StartsDuring(FirstTwoYears));
				}
			}



			public bool HasLaivVaccination
			{
				get
				{
					// LAIV matches by value set only, with no HasActivityCode fallback, and only
					// on the single day of the second birthday. Any stops at the first match.
					return _patient.ImmunizationAdministered.Where(ia => ia.HasActivity(ImmunizationAdministered_InfluenzaVirusLaivVaccine))
					.Union(_patient.ProceduresPerformed.Where(pp => pp.HasActivity(ProcedurePerformed_InfluenzaVirusLaivVaccineAdministered)))
					.Any(x => x.StartsDuring(SecondBirthday));
				}
			}

			public bool HasLymphoreticularCancerMultipleMyelomaOrLeukemia
			{
				get
				{
					return _patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_MalignantNeoplasmofLymphaticAndHematopoieticTissue) && d.StartsDuring(FirstTwoYears));
				}
			}

			public bool HasMeaslesIndicators
			{
				get
				{
					// Counts toward the numerator only together with mumps and rubella diagnoses,
					// never alone.
					return _patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_Measles) && d.StartsDuring(FirstTwoYears));
				}
			}

			public bool HasMmrNumeratorInclusionConditions
			{
				get
				{
					// The bare anaphylaxis code is matched through HasActivityCode; on its own it
					// satisfies the MMR group.
					return _patient.Diagnosis.Any(d => d.HasActivityCode(Diagnosis_AnaphylaxisCausedByVaccineProductContainingMeaslesMorbillivirusAndMumpsOrthorubulavirusAndRubellaVirusAntigensCode) && d.StartsDuring(FirstTwoYears));
				}
			}

			public bool HasMumpsIndicators
			{
				get
				{
					return _patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_Mumps) && d.StartsDuring(FirstTwoYears));
				}
			}

			public bool HasOneChickenPoxVaccination
			{
				get
				{
					// Not cached: every access rebuilds the list, and a single dose between the
					// first and second birthdays is enough.
					return GetImmunizationsOrProceduresDuring(
							range: FirstBirthdayToSecondBirthday,
							immunizationVsOrCode: ImmunizationAdministered_VaricellaZosterVaccineVZV,
							procedureValueSet: ProcedurePerformed_VaricellaZosterVaccineVZVAdministered
						).Count > 0;
				}
			}

			public bool HasOneHepatitisAVaccination
			{
				get
				{
					// Rebuilt on each access like HasOneChickenPoxVaccination, and uses the same
					// first-to-second-birthday window.
					return GetImmunizationsOrProceduresDuring(
							range: FirstBirthdayToSecondBirthday,
							immunizationVsOrCode: ImmunizationAdministered_HepatitisAVaccine,
							procedureValueSet: ProcedurePerformed_HepatitisAVaccineAdministered
						).Count > 0;
				}
			}

			public bool HasOneMmrVaccination
			{
				get
				{
					// Rebuilt on each access; one dose in the first-to-second-birthday window
					// satisfies the MMR dose route.
					return GetImmunizationsOrProceduresDuring(
							range: FirstBirthdayToSecondBirthday,
							immunizationVsOrCode: ImmunizationAdministered_MeaslesMumpsRubellaMMRVaccine,
							procedureValueSet: ProcedurePerformed_MeaslesMumpsRubellaVaccineAdministered
						).Count > 0;
				}
			}

			public bool HasPneumococcalConjugateNumeratorInclusionConditions
			{
				get
				{
					// The bare code is matched through HasActivityCode and stands in for the four
					// pneumococcal doses.
					return _patient.Diagnosis.Any(d => d.HasActivityCode(Diagnosis_AnaphylaxisCausedByVaccineProductContainingStreptococcusPneumoniaeAntigenCode) && d.StartsDuring(FirstTwoYears));
				}
			}

			public bool HasPolioNumeratorInclusionConditions
			{
				get
				{
					// The bare code is matched through HasActivityCode and stands in for the three
					// polio doses.
					return _patient.Diagnosis.Any(d => d.HasActivityCode(Diagnosis_AnaphylaxisCausedByVaccineProductContainingHumanPoliovirusAntigenCode) && d.StartsDuring(FirstTwoYears));
				}
			}

			public bool HasRotavirusNumeratorInclusionConditions
			{
				get
				{
					// Stands in for either rotavirus schedule, since Numerator ORs it with the
					// combined rotavirus count.
					return _patient.Diagnosis.Any(d => d.HasActivityCode(Diagnosis_AnaphylaxisCausedByRotavirusVaccineDisorderCode) && d.StartsDuring(FirstTwoYears));
				}
			}

			public bool HasRubellaIndicators
			{
				get
				{
					return _patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_Rubella) && d.StartsDuring(FirstTwoYears));
				}
			}

			public bool HasSevereCombinedImmunodeficiency
			{
				get
				{
					return _patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_SevereCombinedImmunodeficiency) && d.StartsDuring(FirstTwoYears));
				}
			}

			public bool HasThreeHepatitisBVaccinations
			{
				get
				{
					// Uses one-day spacing over the birth-to-second-birthday list, so a birth-day
					// dose can be the first of the three.
					return CountOfOneDayOrMoreBetween(HepatitisBImmunizationsOrProcedures) >= 3;
				}
			}

			public bool HasThreePolioVaccinations
			{
				get
				{
					// Three polio doses, each at least a day after the previous counted one, from
					// 42 days of age onward.
					return CountOfOneDayOrMoreBetween(PolioImmunizationsOrProcedures) >= 3;
				}
			}

			public bool HasTwoInfluenzaVaccinations
			{
				get
				{
					// Two influenza doses at least a day apart, both on or after 180 days of age.
					return CountOfOneDayOrMoreBetween(InfluenzaImmunizationsOrProcedures) >= 2;
				}
			}

			public bool HasTwoInfluenzaVaccinationsIncludingOneLaivVaccination
			{
				get
				{
					// Needs an LAIV record on the second birthday and at least one dose in the
					// influenza list. The two lists are built from different value sets and
					// windows.
					return HasLaivVaccination && InfluenzaImmunizationsOrProcedures.Count > 0;
				}
			}

			public bool HasVaricellaZosterNueratorInclusionConditions
			{
				get
				{
					// The first array holds the varicella value set and the second the anaphylaxis
					// code; either, starting in the first two years, stands in for the chickenpox
					// dose.
					return _patient.Diagnosis.Any(d => d.HasActivity(new string[] { Diagnosis_VaricellaZoster }, new string[] { Diagnosis_AnaphylaxisCausedByVaccineContainingHumanAlphaherpesVirus3AntigenDisorderCode }) && d.StartsDuring(FirstTwoYears));
				}
			}

			public bool MeetsHepBVaccinationRequirement
			{
				get
				{
					// Without a first-week procedure this route fails, whatever the Hep B count
					// is.
					if (NewbornVaccineRequirement == null) { return false; }
					// The newborn procedure is copied into a new list so the cached Hep B list is
					// not modified. If the same record is already in that list, the copy has the
					// same start and adds nothing to the spaced count.
					var activities = new List<ActivityRef>(HepatitisBImmunizationsOrProcedures) {NewbornVaccineRequirement};
					// Example: a newborn procedure on day 2 plus Hep B doses on days 60 and 120
					// gives 3 and passes, even though the Hep B list alone gives only 2.
					return CountOfOneDayOrMoreBetween(activities) >= 3;
				}
			}
		}


	}
}
