/*
 * Provides enum display text from Description attributes and joins lists into comma-separated
 * strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace Intel.DSADownloadCenter
{
    public static class Extensions
    {
        public static string Description(this Enum value)
        {
            // The field is looked up by the name ToString returns, so value must be a named member
            // of its enum.
            var attributes = value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes.Length > 0 ? ((DescriptionAttribute)attributes[0]).Description : value.ToString();
        }

        public static string FlattenList(this List<string> value)
        {
            // Each element gets a trailing ", " and the last two characters are then removed, so
            // [a, b] gives "a, b". The list must not be empty, or the removal goes out of range.
            return value.Aggregate(new StringBuilder(), (sb, element) => sb.AppendFormat("{0}, ", element), sb => sb.Remove(sb.Length - 2, 2).ToString());
        }

        public static string FlattenList(this List<int> value)
        {
            return value.Aggregate(new StringBuilder(), (sb, element) => sb.AppendFormat("{0}, ", element), sb => sb.Remove(sb.Length - 2, 2).ToString());
        }
    }
}
