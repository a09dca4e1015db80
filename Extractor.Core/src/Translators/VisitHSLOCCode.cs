/*
 * Adds the first visit's HSLOC code, when it is set and found in that code system, as a location
 * participant on each encounter built from the Encounter.Performed template.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Domain;
using System.Collections.Generic;
using System.Linq;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators
{
	public class VisitHSLOCCode : IVisitAttributes<Visit>
	{
		private readonly ICodeSetService codeSetService;
		public VisitHSLOCCode(ICodeSetService codeSetService)
		{
			this.codeSetService = codeSetService;
		}

		public void Attach(IEnumerable<Visit> hospitalizations, IList<EncounterRef> encounters)
		{
			var hospitalization = hospitalizations.FirstOrDefault();

			if (hospitalization != null)
			{
				Attach(hospitalization, encounters);
			}
		}

		public void Attach(Visit visit, IEnumerable<EncounterRef> encounters)
		{
			if (!string.IsNullOrEmpty(visit.HSLOCCode) && encounters.Any())
			{
				var transfer = codeSetService.GetCodeSetByCode(visit.HSLOCCode, new[] { CodeSystems.HSLOC });

				if (transfer != null)
				{
					// Encounters with any other template are left alone, and an empty encounter
					// list skips the lookup entirely.
					foreach (var encounter in encounters.Where(ev => ev.Template == Constants.Encounter.Performed))
					{
						encounter.Participants.Add(visit.CreateParticipantRef(transfer, "LOC"));
					}
				}
			}
		}
	}
}
