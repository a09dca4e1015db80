/*
 * Copies the first hospitalization's discharge SNOMED code onto each given encounter as its
 * discharge code, but only when the code resolves and falls in the attribute or general QDM
 * category.
 */
using System.Collections.Generic;
using Cqm.Services;
using System.Linq;
using Cqm.Models.Qrda;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators
{
	/// <summary>
	/// Hospitalization.EncounterDischargeDisposition
	/// </summary>
	public class HospitalizationDischargeDisposition : IEncounterAttributes<VHospitalization>
	{
		private readonly ICodeSetService codeSetService;
		public HospitalizationDischargeDisposition(ICodeSetService codeSetService)
		{
			this.codeSetService = codeSetService;
		}

		public void Attach(IEnumerable<VHospitalization> hospitalizations, IList<EncounterRef> encounters)
		{
			var hospitalization = hospitalizations.FirstOrDefault();

			if (hospitalization != null)
			{
				Attach(hospitalization, encounters);
			}
		}

		public void Attach(VHospitalization hospitalization, IEnumerable<EncounterRef> encounters)
		{
			// A missing discharge code, or one the service does not know, leaves the encounters
			// untouched, including any discharge code they already had.
			if (string.IsNullOrEmpty(hospitalization.DischargeSnomed)) return;
			var codeSetRef = codeSetService.GetCodeSetByCode(hospitalization.DischargeSnomed, new[] { CodeSystems.SNOMED });
			if (codeSetRef == null) return;

			if (codeSetRef.QdmCategories.Contains(QdmCategoryType.Attribute) || codeSetRef.QdmCategories.Contains(QdmCategoryType.General))
			{
				// The code is built once and assigned to every encounter, overwriting any earlier
				// value.
				var code = codeSetRef.CreateCodeSetRef();

				foreach (var encounter in encounters)
				{
					encounter.DischargeCode = code;
				}
			}

		}
	}
}
