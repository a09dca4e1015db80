/*
 * Produces an uppercase hexadecimal SHA-256 digest of an audit event's core fields, joined as text
 * in a fixed order.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Cqm.Shared.Audit
{
    public class HashGenerator
    {
        public static string CalculateHash(AuditEvent sourceObject)
        {
            if (sourceObject == null)
            {
                throw new ArgumentNullException("Null as parameter is not allowed");
            }

            SHA256 sha256Hash = SHA256.Create();

            try
            {
                StringBuilder sb = new StringBuilder();
                // Fields are appended with no separator, and null strings add nothing, so
                // reordering these lines changes every hash.
                sb.Append(sourceObject.Id);
                sb.Append(sourceObject.TenantId);
                sb.Append(sourceObject.UserId);
                // Enum values append as their names, for example "Authentication".
                sb.Append(sourceObject.Category);
                // The date text follows the current culture's format.
                sb.Append(sourceObject.EventDateTime.ToString());
                sb.Append(sourceObject.Event);
                sb.Append(sourceObject.Type);
                sb.Append(sourceObject.Description);

                // Encoding.Unicode is UTF-16 little-endian, two bytes per character.
                byte[] bytes = sha256Hash
                    .ComputeHash(Encoding.Unicode.GetBytes(sb.ToString()));

                sb.Clear();
                // Each of the 32 digest bytes becomes two hex digits, giving a 64-character
                // string.
                for (var i = 0; i < bytes.Length; i++)
                {
                    sb.Append(bytes[i].ToString("X2"));
                }
                
                return sb.ToString();
            }

            catch (ArgumentNullException)
            {
                // An ArgumentNullException in this block is caught, written to the console, and
                // null is returned instead.
                Console.WriteLine("Hash has not been generated.");
                return null;
            }
        }
    }
}
