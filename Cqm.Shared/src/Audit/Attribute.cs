/*
 * Serializable key and value string pair listed among an audit event's attributes.
 */
using System;

namespace Cqm.Shared.Audit
{
    [Serializable]
    public class Attribute
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
