/*
 * Reflection helpers that read the Description, Category or DefaultValue attribute on an enum
 * member and fall back to the member's name when the attribute is absent. Each method finds the
 * member by the value's ToString and takes the first matching attribute declared on it. Non-enum
 * structs are rejected at run time, because the generic constraint only requires struct.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Quatefen.SharePoint.Common
{
    static class EnumExtensions
    {
        /// <summary>
        /// Example: for a member declared as [Description("Read only")] ReadOnly this returns "Read
        /// only", and a member without the attribute returns "ReadOnly".
        /// </summary>
        public static string GetDescription<T>(this T enumerationValue)
            where T : struct
        {
            Type type = enumerationValue.GetType();
            if (!type.IsEnum)
            {
                throw new ArgumentException("EnumerationValue must be of Enum type", "enumerationValue");
            }

            // A value with no single member name, such as an undefined 7 or a flags combination
            // "A, B", matches no member, so the raw ToString text is returned.
            MemberInfo[] memberInfo = type.GetMember(enumerationValue.ToString());
            if (memberInfo != null && memberInfo.Length > 0)
            {
                object[] attrs = memberInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

                if (attrs != null && attrs.Length > 0)
                {
                    return ((DescriptionAttribute)attrs[0]).Description;
                }
            }
            return enumerationValue.ToString();
        }

        /// <summary>
        /// Same lookup as GetDescription but for CategoryAttribute; without the attribute, the
        /// member name is returned.
        /// </summary>
        public static string GetCategory<T>(this T enumerationValue)
            where T : struct
        {
            Type type = enumerationValue.GetType();
            if (!type.IsEnum)
            {
                throw new ArgumentException("EnumerationValue must be of Enum type", "enumerationValue");
            }

            MemberInfo[] memberInfo = type.GetMember(enumerationValue.ToString());
            if (memberInfo != null && memberInfo.Length > 0)
            {
                object[] attrs = memberInfo[0].GetCustomAttributes(typeof(CategoryAttribute), false);

                if (attrs != null && attrs.Length > 0)
                {
                    return ((CategoryAttribute)attrs[0]).Category;
                }
            }
            return enumerationValue.ToString();
        }

        /// <summary>
        /// Returns the attribute's Value as text; for example, [DefaultValue(3)] gives "3".
        /// </summary>
        public static string GetDefaultValue<T>(this T enumerationValue)
            where T : struct
        {
            Type type = enumerationValue.GetType();
            if (!type.IsEnum)
            {
                throw new ArgumentException("EnumerationValue must be of Enum type", "enumerationValue");
            }

            MemberInfo[] memberInfo = type.GetMember(enumerationValue.ToString());
            if (memberInfo != null && memberInfo.Length > 0)
            {
                object[] attrs = memberInfo[0].GetCustomAttributes(typeof(DefaultValueAttribute), false);

                if (attrs != null && attrs.Length > 0)
                {
                    return ((DefaultValueAttribute)attrs[0]).Value.ToString();
                }
            }
            return enumerationValue.ToString();
        }
    }
}
