/*
 * Passes empty values and listed exclusions before a subclass's IsValidImpl runs, so each subclass
 * only sees non-empty text.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace WelveMex.Validator {
    public abstract class ValidatorBase :ValidationAttribute {
        public string[] Excludes { get; set; }

        public override bool IsValid(object value) {
            bool valid = false;
            valid = valid || string.Empty.Equals(value?.ToString() ?? string.Empty);
            // Exclusions match by exact, case-sensitive equality with the value's ToString text.
            valid = valid || (Excludes?.Length ?? 0) > 0 && Excludes.Any(e => value.ToString().Equals(e));
            valid = valid || IsValidImpl(value);
            return valid;
        }
        protected abstract bool IsValidImpl(object value);
    }
}
