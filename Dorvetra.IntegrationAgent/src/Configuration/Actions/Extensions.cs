/*
 * Helper extensions used when reading configuration: a dictionary lookup that falls back to an
 * empty string, and typed reading of XML attributes with a default.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    internal static class Extensions
    {
        public static string GetFieldValue(this Dictionary<string, string> list, string key)
        {
            var value = string.Empty;
            if (list.ContainsKey(key))
            {
                value = list[key];
            }
            return value;
        }

        public static T GetAttributeValue<T>(this XmlReader reader, string attribute, T defaultValue = default(T))
        {
            // Both a missing and an empty attribute return the default. Any other text is
            // converted with Convert.ChangeType, which throws if the text does not fit T.
            if (string.IsNullOrEmpty(reader[attribute]))
            {
                return defaultValue;
            }

            return (T)Convert.ChangeType(reader[attribute], typeof(T));
        }
    }
}
