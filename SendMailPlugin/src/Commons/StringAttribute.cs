/*
 * Carries a display label for an enum member, read back through GetEnumValueAttribute.
 */
using System;

namespace SendMailPlugin.Commons
{
    class StringAttribute : Attribute
    {
        public StringAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; set; }
    }
}
