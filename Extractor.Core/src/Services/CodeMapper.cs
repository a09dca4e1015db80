/*
 * Translates incoming code strings into target codes by exact lookup in two fixed in-memory tables
 * that are built when each instance is constructed. One table can give several targets per code
 * and serves both Map overloads. The other holds a separate set of one-to-one entries and is read
 * only by DischargeCodeMap. The shown code never changes either table after construction, so calls
 * can come in any order. Unknown codes are dropped or answered with null rather than raising an
 * error.
 */
using Extractor.Core.Models;
using System.Collections.Generic;
using System.Linq;

/*
 * The purpose of this class is to map the "local" (from office records) to global UTS codes
 */

namespace Extractor.Core.Services
{
    /// <summary>
    /// Both tables are instance fields, so every new CodeMapper rebuilds them. Lookups use the
    /// default string comparer, which is ordinal and case-sensitive, so "influenza" or " 3" would
    /// not match any key.
    /// </summary>
    public class CodeMapper : ICodeMapper
    {
        /// <summary>
        /// Each key maps to one or more target codes, and many keys share a target; "146", for
        /// example, gives four codes. Keys must match exactly, which is why padded and unpadded
        /// forms such as "03" and "3" are both listed. Entries go in through the collection
        /// initializer, which calls Add, so a repeated key throws ArgumentException whenever an
        /// instance is constructed.
        /// </summary>
        private readonly Dictionary<string, IEnumerable<string>> mapper = new()
        {
            // Influenza Vaccine
            { "1429590", new string [] { "86198006"} },
            { "1537504", new string [] { "86198006"} },
            { "857942", new string [] { "86198006"} },
            { "1005934", new string [] {"86198006"} },
            { "1005947", new string [] {"86198006"} },
            { "1005944", new string [] {"86198006"} },
            { "INFLUENZA", new string [] {"86198006"} },
            
            //anaphylaxis
             {"EGGS", new string[]{"102263004" } },
             {"EGG WHITES", new string[]{"256443002" } },
             {"EGG PRODUCTS", new string[]{"414074006" } },
             {"EGG-BASED INJECTIONS", new string[]{"414074006" } },
             {"EGGNOG", new string[]{"414074006" } },
             {"EGGSHELLS", new string[]{"414074006" } },
             {"EGG YOLKS", new string[]{"256442007" } },

            //Asthma
            {"20498", new string[]{"293968008" } },

            //Heart Failure B blockers
            {"9863", new string[]{"293969000" } },
            {"49737", new string[]{"293969000" } },

            //History of Pregnancy Complications
            {"1813", new string[]{"293978006" } },

            //Calcium channel blockers
            {"10824", new string[]{"293975009" } },

            //P2Y12 inhibitors
            {"7973", new string[]{"293980000" } },

            //Stress Test
            {"99050", new string[]{"185463005" } },

            //This is a list of "oral" medications
            {"10600", new string[] {"373254001"}},
            {"1202", new string[] {"373254001"}},
            {"1520", new string[] {"373254001"}},
            {"19484", new string[] {"373254001"}},
            {"20352", new string [] {"373254001"}},
            {"2116", new string [] {"373254001"}},
            {"31555", new string [] {"373254001"}},
            {"6185", new string [] {"373254001"}},
            {"6918", new string [] {"373254001"}},
            {"7226", new string [] {"373254001"}},
            {"8332", new string [] {"373254001"}},
            {"8787", new string [] {"373254001"}},
            {"9947", new string [] {"373254001"}},

            //Beta blockers advice about statins
            {"BETA BLOCKERS/RELATED", new string[]{"293962009" } },

            // Adding Medicaid coverage start codes
            {"03", new string[] {"471331000124109"}},
            {"3", new string[] {"471331000124109"}},
            {"08", new string[] {"428321000124101"}},
            {"8", new string[] {"428321000124101"}},
            {"10", new string[] {"471321000124106"}},
            {"17", new string[] {"433621000124101"}},
            {"20", new string[] {"428291000124105"}},
            {"21", new string[] {"471341000124104"}},
            {"31", new string[] {"471311000124103"}},
            {"44", new string[] {"428321000124101"}},
            {"45", new string[] {"428321000124101"}},
            {"48", new string[] {"433621000124101"}},
            {"49", new string[] {"433621000124101"}},
            {"50", new string[] {"428291000124105"}},
            {"51", new string[] {"433621000124101", "428321000124101"}},
            {"83", new string[] {"471311000124103"}},
            {"85", new string[] {"471311000124103"}},
            {"88", new string[] {"471361000124100"}},
            {"89", new string[] {"471321000124106"}},
            {"94", new string[] {"471341000124104", "471331000124109"}},
            {"106", new string[] {"428291000124105"}},
            {"107", new string[] {"428291000124105"}},
            {"109", new string[] {"471141000124102"}},
            {"110", new string[] {"428321000124101", "428291000124105", "471321000124106"}},
            {"111", new string[] {"471361000124100"}},
            {"116", new string[] {"428331000124103"}},
            {"120", new string[] {"433621000124101", "428291000124105", "471321000124106"}},
            {"122", new string[] {"428331000124103"}},
            {"133", new string[] {"471141000124102"}},
            {"140", new string[] {"433621000124101", "471361000124100"}},
            {"141", new string[] {"471361000124100"}},
            {"146", new string[] {"428321000124101", "428291000124105", "433621000124101", "471321000124106"}},
            {"148", new string[] {"433621000124101"}},
            {"149", new string[] {"471361000124100", "373254001"}},
            {"150", new string[] {"471361000124100"}},
            {"152", new string[] {"471141000124102"}},
            {"153", new string[] {"471361000124100"}},
            {"155", new string[] {"471361000124100"}},
            {"158", new string[] {"471361000124100"}},
            {"161", new string[] {"471361000124100"}},
            {"171", new string[] {"471361000124100"}},
            {"186", new string[] {"471361000124100"}},

            // Discharged From Emergency Department Disposition Code
            {"73832-8", new string[] {"720834000"}},
            {"44261-1", new string[] {"720834000"}},
            {"7383-1", new string[] {"720834000"}},
            {"73831-0", new string[] {"720834000"}},
            {"73831-9", new string[] {"720834000"}},
        };

        /// <summary>
        /// This table is kept apart from the one above because several keys appear in both with
        /// different results. "3" maps here to "45618002", but through Map it gives
        /// "471331000124109". Each key yields exactly one target, and "20", "40", "41" and "42"
        /// share the same one.
        /// </summary>
        private readonly Dictionary<string, string> dischargeMapper = new()
        {
            // CMS Dispositions
            {"2", "434781000124105" },
            {"1", "306689006"},
            {"21", "306705005"},
            {"50", "428361000124107"},
            {"62", "433591000124103"},
            {"51", "428371000124100"},
            {"20", "371828006"},
            {"40", "371828006"},
            {"41", "371828006"},
            {"42", "371828006"},
            {"7", "445060000"},
            {"82", "434781000124105"},
            {"4", "56109004"},
            {"5", "18095007"},
            {"63", "32074000"},
            {"65", "624800006"},
            {"3", "45618002"}
        };

        /// <summary>
        /// Flattens the targets of every known code into one list, keeping input order and
        /// duplicates. Unknown codes are skipped, so empty or all-unknown input gives an empty
        /// list. For {"51", "X", "INFLUENZA"} the result is "433621000124101", "428321000124101",
        /// "86198006". A null sequence or a null element throws ArgumentNullException.
        /// </summary>
        public IEnumerable<string> Map(IEnumerable<string> codes)
        {
            var list = new List<string>();

            foreach (var code in codes.Cast<string>().Where(code => mapper.ContainsKey(code)))
            {
                // All targets of a code are appended in their table order, so "110" adds three
                // entries in one step.
                list.AddRange(mapper[code]);
            }

            return list;
        }

        /// <summary>
        /// Returns only the first target for a code, so a multi-target key loses the rest: "110"
        /// yields "428321000124101" alone. Unknown codes give null, and a null code throws
        /// ArgumentNullException from ContainsKey.
        /// </summary>
        public string Map(string code)
        {
            if (!mapper.ContainsKey(code))
            {
                return null;
            }

            return mapper[code].FirstOrDefault();
        }

        /// <summary>
        /// Looks only in the discharge table, so a code found only in the main table, such as "10",
        /// returns null here. An overlapping key like "51" gives "428371000124100" here instead of
        /// the main table's targets.
        /// </summary>
        public string DischargeCodeMap(string code)
        {
            if (!dischargeMapper.ContainsKey(code))
            {
                return null;
            }

            return dischargeMapper[code];
        }
    }
}
