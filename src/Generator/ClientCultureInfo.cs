/*
 * Builds one JavaScript statement that assigns the __cultureInfo object. It holds the culture's
 * name, its number format, and its date-time format with the calendar nested under "Calendar",
 * plus a flat list of eras, all serialized by JavaScriptSerializer. Describe reads each format
 * object by reflection and keeps only public non-indexed properties of simple types, so the
 * property names become the JSON keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Web.Script.Serialization;

namespace VelsaLia.Generator
{
    /// <summary>
    /// The client script that describes a culture to the AJAX client library: the number and date
    /// formats of the culture as the __cultureInfo object.
    /// </summary>
    public static class ClientCultureInfo
    {
        public static string GetClientCultureScriptBlock(CultureInfo culture)
        {
            // A null culture, or one with an empty name such as the invariant culture, gives null
            // and so no script block.
            if (culture == null || string.IsNullOrEmpty(culture.Name))
            {
                return null;
            }
            Dictionary<string, object> dateTimeFormat = Describe(culture.DateTimeFormat);
            // The calendar is added here because its type is not among the kinds Describe keeps,
            // so it would otherwise be left out.
            dateTimeFormat["Calendar"] = Describe(culture.DateTimeFormat.Calendar);
            Dictionary<string, object> info = new Dictionary<string, object>();
            info["name"] = culture.Name;
            info["numberFormat"] = Describe(culture.NumberFormat);
            info["dateTimeFormat"] = dateTimeFormat;
            Calendar calendar = culture.DateTimeFormat.Calendar;
            List<object> eras = new List<object>();
            // Each era adds four entries in a row: its number, its name, null and 0. A calendar
            // with the single era 1 gives [1, name, null, 0], so the list length is four times the
            // era count.
            foreach (int era in calendar.Eras)
            {
                eras.Add(era);
                eras.Add(culture.DateTimeFormat.GetEraName(era));
                eras.Add(null);
                eras.Add(0);
            }
            info["eras"] = eras;
            return "var __cultureInfo = " + new JavaScriptSerializer().Serialize(info) + ";";
        }

        /// <summary>
        /// The public properties of a format object that hold text, numbers, flags or lists of them.
        /// </summary>
        private static Dictionary<string, object> Describe(object format)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            foreach (PropertyInfo property in format.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                Type type = property.PropertyType;
                // Indexed properties are skipped because GetValue with no index arguments throws
                // for them. Enums and string or int arrays pass, while types such as Calendar or
                // DateTime do not.
                if (property.GetIndexParameters().Length == 0 && (type == typeof(string) || type == typeof(int) || type == typeof(bool) || type.IsEnum || type == typeof(string[]) || type == typeof(int[])))
                {
                    object value = property.GetValue(format, null);
                    // Enums are stored as their integer value, so FirstDayOfWeek =
                    // DayOfWeek.Monday is stored as 1.
                    result[property.Name] = type.IsEnum ? Convert.ToInt32(value) : value;
                }
            }
            return result;
        }
    }
}
