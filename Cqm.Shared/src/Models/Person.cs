/*
 * Holds a name whose first and last parts are both required and both start as empty strings.
 */
using System.ComponentModel.DataAnnotations;

namespace Cqm.Shared.Models
{
    public class Person
    {
        public Person()
        {
            First = string.Empty;
            Last = string.Empty;
        }

        [Display(Name = "First Name")]
        [Required]
        public string First { get; set; }

        [Display(Name = "Last Name")]
        [Required]
        public string Last { get; set; }
    }
}
