/*
 * Adds a transfer location participant to encounters when the first hospitalization reports a
 * transfer, looking up a single fixed SNOMED code through the code set service.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;
using System.Collections.Generic;
using System.Linq;

namespace Extractor.Core.Translators
{
	/// <summary>
	/// Hospitalization.AdmissionTransferOfCareAttribute
	/// </summary>
	public class HospitalizationAdmissionTransferOfCareAttribute : IEncounterAttributes<VHospitalization>
	{
		private readonly ICodeSetService codeSetService;
		public HospitalizationAdmissionTransferOfCareAttribute(ICodeSetService codeSetService)
		{
			this.codeSetService = codeSetService;
		}

		public void Attach(IEnumerable<VHospitalization> hospitalizations, IList<EncounterRef> encounters)
		{
			// Only the first hospitalization is used; an empty sequence leaves the encounters
			// unchanged.
			var hospitalization = hospitalizations.FirstOrDefault();

			if (hospitalization != null)
			{
				Attach(hospitalization, encounters);
			}
		}

		public void Attach(VHospitalization hospitalization, IEnumerable<EncounterRef> encounters)
		{
			if (hospitalization.IsTransferred())
			{
				//440655000    Transfer of patient from other critical access hospital(finding)
				//SNOMED
				var transfer = codeSetService.GetCodeSetByCode("440655000", new[] { CodeSystems.SNOMED });

				// A failed lookup gives null here, and then no encounter changes; otherwise each
				// encounter gets a participant from its own CreateParticipantRef call.
				if (transfer != null)
				{
					foreach (var encounter in encounters)
					{
						encounter.Participants.Add(hospitalization.CreateParticipantRef(transfer, "LOC"));
					}
				}
			}
		}
	}
}
