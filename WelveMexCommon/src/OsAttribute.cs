/*
 * Reflection helpers that fetch custom attributes from a type, a field, a property, an enum type
 * or a single enum value. Every overload resolves a MemberInfo and passes it to GetAttributes,
 * which returns null instead of an empty array. GetAttribute then takes the first element of that
 * result.
 */
using System;
using System.Reflection;

namespace WelveMex.Common
{
    public static class OsAttribute
    {
        /// <summary>
        /// Because GetAttributes never returns an empty array, the ?.[0] access yields either the
        /// first matching attribute or null. When several attributes match, only the first is
        /// returned.
        /// </summary>
        public static TAttribute GetAttribute<TAttribute>(MemberInfo memberInfo, bool inherit = true) where TAttribute : Attribute => GetAttributes<TAttribute>(memberInfo, inherit)?[0];

        public static TAttribute[] GetAttributes<TAttribute>(MemberInfo memberInfo, bool inherit = true) where TAttribute : Attribute
        {
            // A null member, a result that is not a TAttribute[] array, and an empty array all
            // give null. Callers therefore test for null rather than checking the length.
            return memberInfo?.GetCustomAttributes<TAttribute>(inherit) is TAttribute[] attrs && attrs.Length > 0 ? attrs : null;
        }

        /// <summary>
        /// The TClass overloads take the type from the generic argument, while the overloads with a
        /// Type parameter take it from the caller. Both read attributes declared on the type
        /// itself.
        /// </summary>
        public static TAttribute GetClassAttribute<TAttribute, TClass>(bool inherit = true) where TAttribute : Attribute where TClass : class => GetAttribute<TAttribute>(typeof(TClass).GetTypeInfo(), inherit);

        public static TAttribute GetClassAttribute<TAttribute>(this Type tClass, bool inherit = true) where TAttribute : Attribute => GetAttribute<TAttribute>(tClass.GetTypeInfo(), inherit);

        public static TAttribute[] GetClassAttributes<TAttribute, TClass>(bool inherit = true) where TAttribute : Attribute where TClass : class => GetAttributes<TAttribute>(typeof(TClass).GetTypeInfo(), inherit);

        public static TAttribute[] GetClassAttributes<TAttribute>(Type tClass, bool inherit = true) where TAttribute : Attribute => GetAttributes<TAttribute>(tClass.GetTypeInfo(), inherit);

        /// <summary>
        /// GetRuntimeField looks up a public field by name. A name that matches no field gives a
        /// null MemberInfo, which GetAttributes turns into a null result rather than an exception.
        /// </summary>
        public static TAttribute GetFieldAttribute<TAttribute, TClass>(string fieldName, bool inherit = true)
            where TAttribute : Attribute where TClass : class => GetAttribute<TAttribute>(typeof(TClass).GetRuntimeField(fieldName), inherit);

        public static TAttribute GetFieldAttribute<TAttribute>(string fieldName, Type tClass, bool inherit = true) where TAttribute : Attribute => GetAttribute<TAttribute>(tClass.GetRuntimeField(fieldName), inherit);

        public static TAttribute[] GetFieldAttributes<TAttribute, TClass>(string fieldName, bool inherit = true)
            where TAttribute : Attribute where TClass : class => GetAttributes<TAttribute>(typeof(TClass).GetRuntimeField(fieldName), inherit);

        public static TAttribute[] GetFieldAttributes<TAttribute>(string fieldName, Type tClass, bool inherit = true) where TAttribute : Attribute =>
            GetAttributes<TAttribute>(tClass.GetRuntimeField(fieldName), inherit);

        /// <summary>
        /// Property lookups follow the same pattern through GetRuntimeProperty. An unknown property
        /// name likewise ends in null.
        /// </summary>
        public static TAttribute GetPropertyAttribute<TAttribute, TClass>(string propertyName, bool inherit = true)
            where TAttribute : Attribute where TClass : class => GetAttribute<TAttribute>(typeof(TClass).GetRuntimeProperty(propertyName), inherit);

        public static TAttribute GetPropertyAttribute<TAttribute>(string propertyName, Type tClass, bool inherit = true) where TAttribute : Attribute => GetAttribute<TAttribute>(tClass.GetRuntimeProperty(propertyName), inherit);

        public static TAttribute[] GetPropertyAttributes<TAttribute, TClass>(string propertyName, bool inherit = true)
            where TAttribute : Attribute where TClass : class => GetAttributes<TAttribute>(typeof(TClass).GetRuntimeProperty(propertyName), inherit);

        public static TAttribute[] GetPropertyAttributes<TAttribute>(string propertyName, Type tClass, bool inherit = true) where TAttribute : Attribute =>
            GetAttributes<TAttribute>(tClass.GetRuntimeProperty(propertyName), inherit);

        /// <summary>
        /// TEnum is constrained only to struct, so any value type is accepted here. The attributes
        /// are read from the enum type itself, not from its members.
        /// </summary>
        public static TAttribute GetEnumAttribute<TAttribute, TEnum>(bool inherit = true) where TAttribute : Attribute where TEnum : struct => GetEnumAttribute<TAttribute>(typeof(TEnum), inherit);

        public static TAttribute GetEnumAttribute<TAttribute>(Type tEnum, bool inherit = true) where TAttribute : Attribute => GetAttribute<TAttribute>(tEnum.GetTypeInfo(), inherit);

        public static TAttribute[] GetEnumAttributes<TAttribute, TEnum>(bool inherit = true) where TAttribute : Attribute where TEnum : struct => GetEnumAttributes<TAttribute>(typeof(TEnum), inherit);

        public static TAttribute[] GetEnumAttributes<TAttribute>(Type tEnum, bool inherit = true) where TAttribute : Attribute => GetAttributes<TAttribute>(tEnum.GetTypeInfo(), inherit);

        /// <summary>
        /// An enum value is mapped to the field with the same name, so attributes placed on an
        /// individual member are found; for example, Color.Red looks up the field "Red". A value
        /// that ToString does not render as a single member name, such as a combined flags value
        /// shown as "A, B" or an undefined number, finds no field and gives null.
        /// </summary>
        public static TAttribute GetEnumValueAttribute<TAttribute>(this Enum enumValue, bool inherit = true) where TAttribute : Attribute => GetAttribute<TAttribute>(enumValue.GetType().GetRuntimeField(enumValue.ToString()), inherit);

        public static TAttribute[] GetEnumValueAttributes<TAttribute>(this Enum enumValue, bool inherit = true) where TAttribute : Attribute =>
            GetAttributes<TAttribute>(enumValue.GetType().GetRuntimeField(enumValue.ToString()), inherit);
    }
}
