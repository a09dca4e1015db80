/*
 * Turns a visit's face-to-face and where-seen code lists into encounter-performed events, one per
 * resolved code in the Encounter QDM category. Both lists are first pruned in place and then
 * resolved through the code set service. Where-seen codes flagged "Transfer of Care" are left out
 * of the union. Codes in the transfer-of-care, attribute or general categories become location
 * participants on each encounter rather than events. Events are produced only when the visit
 * counts as an encounter visit.
 */
using System.Collections.Generic;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;
using Cqm.Models.Qrda;
using Cqm.Services;
using System.Linq;
using Cqm.Models.Vsac;

namespace Extractor.Core.Translators
{
	public class FaceToFaceAndWhereSeenTranslator
	{
		private readonly ICodeSetService codeSetService;
		public FaceToFaceAndWhereSeenTranslator(ICodeSetService codeSetService)
		{
			this.codeSetService = codeSetService;
		}

		/// <summary>
		/// This runs as an iterator, so the pruning of the visit's lists happens only once a caller
		/// starts enumerating, and it changes the caller's Visit.
		/// </summary>
		public IEnumerable<EventRef> Translate(Visit visit)
		{
			if (visit.FaceToFace.Any())
			{
				//Remove BCQM-deactivated codes
				visit.FaceToFace.RemoveAll(x => CodeSets.BCQMDeactivatedCodes.Contains(x));

				// When both codes are present the second one is dropped, so only one of the pair
				// reaches the lookup.
				if (visit.FaceToFace.Contains("32485007") &&
					visit.FaceToFace.Contains("8715000"))
				{
					visit.FaceToFace.Remove("8715000");
				}


			}

			if (visit.WhereSeen.Any())
			{
				visit.WhereSeen.Remove("110468005");

				//Remove BCQM-deactivated codes
				visit.WhereSeen.RemoveAll(x => CodeSets.BCQMDeactivatedCodes.Contains(x));

				if (visit.WhereSeen.Contains("32485007") &&
					visit.WhereSeen.Contains("8715000"))
				{
					visit.WhereSeen.Remove("8715000");
				}
			}

			var faceToFaceCodeRoots = codeSetService.GetCodeSetByCode(visit.FaceToFace, new[] { "2.16.840.1.113883.6.96" }).ToList();
			var whereSeenCodeRoots = codeSetService.GetCodeSetByCode(visit.WhereSeen, new[] { "2.16.840.1.113883.6.96" }).ToList();

			// Union also drops duplicates under the element type's equality, so a code found in
			// both lists gives a single encounter.
			var codes = faceToFaceCodeRoots.Union(whereSeenCodeRoots.Where(x => !x.QdmCategories.Contains("Transfer of Care"))).ToList();

			//Remove BCQM-deactivated codes when SVC = H
			_ = codes.RemoveAll(x => visit.ServiceCategory == "H" && CodeSets.BCQMDeactivatedCodes.Contains(x.Code));


			var encounters = codes.Where(x => x.QdmCategories.Contains(QdmCategoryType.Encounter));
			var transferOfCare = codes.Where(x => x.QdmCategories.Contains(QdmCategoryType.TransferOfCare) || x.QdmCategories.Contains(QdmCategoryType.Attribute) || x.QdmCategories.Contains(QdmCategoryType.General)).ToList();
			// Only the first ICU admission is used; the value is null when there is none.
			var icuAdmission = visit.Admissions.FirstOrDefault(x => x.IsICU);
			foreach (var code in encounters)
			{
				//If this is an encounter visit, create an encounter performed event
				if (visit.IsEncounterVisit())
				{
					yield return TranslateEncounters(visit, code, transferOfCare, visit.IsVirtual, icuAdmission);
				}
			}
		}

		private static EventRef TranslateEncounters(Visit @event, CodeRootRef code, IList<CodeRootRef> transferOfCare, bool virtualVisit, PatientAdmission icuAdmission)
		{
			var e = @event.CreateEncounterPerformed(code, @event.CreateEncounterClass());
			e.Virtual = virtualVisit;
			if (e.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.292"))
			{
				e.Participants.Add(@event.CreateParticipantRef(code, "LOC"));
			}
			foreach (var t in transferOfCare)
			{
				var participant = @event.CreateParticipantRef(t, "LOC");
				// For this code, the participant's time range is copied from the first ICU
				// movement of the ICU admission; otherwise the participant keeps whatever time
				// CreateParticipantRef gave it.
				if (t.Code == "309904001"
					&& icuAdmission != null)
				{
					var m = icuAdmission.Movements?.FirstOrDefault(m => m.IsICU);
					if (m != null)
					{
						participant.EffectiveTime.Low = m.Low;
						participant.EffectiveTime.High = m.High;
					}
				}

				e.Participants.Add(participant);
			}

			return e;
		}
	}
}
