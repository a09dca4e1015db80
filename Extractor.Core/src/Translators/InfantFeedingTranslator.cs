/*
 * Converts a valid infant feeding record into medication-administered events, one for each
 * Substance category on each code resolved from its SNOMED list. Invalid records and codes without
 * that category produce nothing.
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
	public class InfantFeedingTranslator : IVisitTranslator<VInfantFeeding>
	{
		private readonly ICodeSetService codeSetService;
		public InfantFeedingTranslator(ICodeSetService codeSetService)
		{
			this.codeSetService = codeSetService;
		}

		/// <summary>
		/// Flattens the per-record results in input order.
		/// </summary>
		public IEnumerable<EventRef> Translate(IEnumerable<VInfantFeeding> infantFeedings)
		{
			return infantFeedings.SelectMany(Translate);
		}

		public IEnumerable<EventRef> Translate(VInfantFeeding infantFeeding)
		{
			if (!infantFeeding.IsValid())
			{
				yield break;
			}

			var codes = codeSetService.GetCodeSetByCode(infantFeeding.Snomeds, new[] { CodeSystems.SNOMED });
			foreach (var code in codes)
			{
				foreach (var cat in code.QdmCategories)
				{
					if (cat == QdmCategoryType.Substance)
					{
						yield return infantFeeding.CreateMedicationAdministered(code);
					}
				}
			}
		}
	}
}
