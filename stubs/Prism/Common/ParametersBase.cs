// Stand-in for Prism's parameter list (base of NavigationParameters and DialogParameters), written for this project from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Prism.Common
{
    /// <summary>
    /// An ordered list of key/value pairs. Add never throws on a duplicate key; lookups use the
    /// first entry with the key (ordinal comparison).
    /// </summary>
    public abstract class ParametersBase : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _entries = new List<KeyValuePair<string, object>>();

        /// <summary>The first value stored under the key, or null when there is none.</summary>
        public object this[string key] => TryFind(key, out var value) ? value : null;

        public int Count => _entries.Count;

        public IEnumerable<string> Keys => _entries.Select(e => e.Key).ToArray();

        public void Add(string key, object value)
        {
            _entries.Add(new KeyValuePair<string, object>(key, value));
        }

        public bool ContainsKey(string key)
        {
            return TryFind(key, out _);
        }

        /// <summary>Default for a missing key; InvalidCastException when the stored value cannot be converted to T.</summary>
        public T GetValue<T>(string key)
        {
            if (!TryFind(key, out var stored))
                return default;
            if (TryConvert(stored, out T value))
                return value;
            throw new InvalidCastException($"The parameter '{key}' holds a {stored.GetType().FullName}, which cannot be converted to {typeof(T).FullName}.");
        }

        /// <summary>
        /// False when the key is missing or its value cannot be converted to T. A null value gives
        /// true and default. Conversion: same or assignable type, enum from its name, number or
        /// number string, otherwise Convert.ChangeType when both sides are IConvertible.
        /// </summary>
        public bool TryGetValue<T>(string key, out T value)
        {
            if (TryFind(key, out var stored) && TryConvert(stored, out value))
                return true;

            value = default;
            return false;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private bool TryFind(string key, out object value)
        {
            foreach (var entry in _entries)
            {
                if (string.Equals(entry.Key, key, StringComparison.Ordinal))
                {
                    value = entry.Value;
                    return true;
                }
            }
            value = null;
            return false;
        }

        private static bool TryConvert<T>(object stored, out T value)
        {
            value = default;
            if (stored == null)
                return true;
            if (stored is T same)
            {
                value = same;
                return true;
            }

            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                if (target.IsEnum)
                {
                    if (stored is string name)
                    {
                        value = (T)Enum.Parse(target, name, true);
                        return true;
                    }
                    if (IsIntegral(stored))
                    {
                        value = (T)Enum.ToObject(target, stored);
                        return true;
                    }
                    return false;
                }

                if (stored is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                {
                    value = (T)Convert.ChangeType(stored, target, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
            {
            }
            return false;
        }

        private static bool IsIntegral(object value)
        {
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return true;
                default:
                    return false;
            }
        }
    }
}
