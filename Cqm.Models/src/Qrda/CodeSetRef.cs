/*
 * A coded value with its system, names and value sets. Its equality and hash depend only on Code
 * and CodeSystem, so two instances that differ only in Name or ValueSets count as the same key in
 * a dictionary or in Distinct.
 */
using Cqm.Models.Vsac;
using System;
using System.Collections.Generic;

namespace Cqm.Models.Qrda
{
    /// <summary>
    /// Medication class codes
    /// </summary>
    public class CodeSetRef
    {
        public string Code { set; get; }
        public string CodeSystem { set; get; }
        public string Name { set; get; }

        public string CodeSystemName { get; set; }

        /// <summary>
        /// Starts empty rather than null, and takes no part in equality.
        /// </summary>
        public List<string> ValueSets { get; set; } = new List<string>();

        public override string ToString()
        {
            return "Code:" + Code + ", CodeSystem:"+CodeSystem;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Requires the exact same runtime type, so a subclass instance never equals a base
            // instance with the same code.
            if (obj is null || obj.GetType() != GetType())
            {
                return false;
            }
            return string.Equals(Code, ((CodeSetRef)obj).Code)
                && string.Equals(CodeSystem, ((CodeSetRef)obj).CodeSystem);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = Code != null ? Code.GetHashCode() : 0;
                // Multiplying by 397 before the XOR makes the order of Code and CodeSystem matter,
                // and unchecked lets the product wrap instead of throwing. A null part counts as
                // 0, which matches string.Equals treating two nulls as equal.
                hashCode = (hashCode*397) ^ (CodeSystem != null ? CodeSystem.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
