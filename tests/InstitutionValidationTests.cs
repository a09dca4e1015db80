/*
 * Runs DataAnnotations validation over Institution, checking that a fully filled one passes and
 * that a malformed zip and certification id are reported against those properties.
 */
using System.ComponentModel.DataAnnotations;
using Cqm.Shared.Models;

namespace Extractor.Tests;

public class InstitutionValidationTests
{
    private static List<ValidationResult> Validate(Institution institution)
    {
        var results = new List<ValidationResult>();
        // Passing true checks every validation attribute, not only Required, so the format rules
        // on Zip and EHRCertificationId run.
        Validator.TryValidateObject(institution, new ValidationContext(institution), results, true);
        return results;
    }

    private static Institution Valid() => new()
    {
        Name = "Clinic", Street = "1 Main St", City = "Town", State = "NM", Zip = "87101",
        Phone = "(505) 555-1234", TIN = "123456789", NPI = "1234567890", EHRCertificationId = "0015EHR1234567X",
        CMSProgram = "MIPS"
    };

    [Fact]
    public void ValidInstitutionHasNoErrors() => Assert.Empty(Validate(Valid()));

    [Fact]
    public void BadZipAndShortCertificationIdAreReported()
    {
        var institution = Valid();
        institution.Zip = "8710";
        institution.EHRCertificationId = "0015";

        // One result can name several members, so the names are flattened before the checks.
        var members = Validate(institution).SelectMany(r => r.MemberNames).ToList();

        Assert.Contains(nameof(Institution.Zip), members);
        Assert.Contains(nameof(Institution.EHRCertificationId), members);
    }
}
