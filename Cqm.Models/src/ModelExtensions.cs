/*
 * Extension helpers for models: CopyFrom copies same-named public property values from one object
 * to another by reflection, and ToNumber turns text into an int or falls back to 0.
 */
using System;
using System.Reflection;
using System.Resources;


namespace Cqm.Models
{
    public static class ModelExtensions
    {

        /// <summary>
        /// For each property of S with a public setter, it assigns the value read from each
        /// property of F with the same name. Names with no match are left unchanged, and a value
        /// whose type S can't accept makes Invoke throw.
        /// </summary>
        public static void CopyFrom(this object S, object F)
        {
            foreach (var ps in S.GetType().GetProperties())
            {
                foreach (var pf in F.GetType().GetProperties())
                {
                    if (pf.Name == ps.Name && ps.GetSetMethod() != null)
                    {
                        ps.GetSetMethod().Invoke(S, new object[] { pf.GetGetMethod().Invoke(F, null) });
                    }
                }

            }
        }


        /// <summary>
        /// Parses the trimmed text as a double, then converts it with Convert.ToInt32, which rounds
        /// to nearest with ties to even: " 2.5 " gives 2 and "3.7" gives 4.
        /// </summary>
        public static int ToNumber(this string value)
        {
            if (!string.IsNullOrEmpty(value) )
            {
                if (double.TryParse(value.Trim(), out var dnumber))
                {
                    try
                    {
                       return Convert.ToInt32(dnumber);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            // Null, empty or unparsable text ends here with 0, and so does a value too large for
            // an int, such as "1e10", whose overflow is caught.
            return 0;
        }
    }
}
