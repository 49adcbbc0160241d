// Stand-in for the GSF library (not served by any registry): only the members that the adapter,
// the example host and the tests call, written from those callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace GSF.Configuration
{
    /// <summary>
    /// Marks a property that takes its value from a connection string.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConnectionStringParameterAttribute : Attribute
    {
    }

    /// <summary>
    /// Sets the properties marked with <typeparamref name="TParameterAttribute"/> from a connection string.
    /// </summary>
    public class ConnectionStringParser<TParameterAttribute> where TParameterAttribute : Attribute
    {
        /// <summary>
        /// Sets each marked public property of <paramref name="settingsObject"/> to the connection string's
        /// value of the same name, else to its <see cref="DefaultValueAttribute"/>.
        /// </summary>
        public void ParseConnectionString(string connectionString, object settingsObject)
        {
            Dictionary<string, string> settings = connectionString.ParseKeyValuePairs(';', '=', '{', '}', true);

            foreach (PropertyInfo property in settingsObject.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetCustomAttribute<TParameterAttribute>() is null)
                    continue;

                object value = settings.TryGetValue(property.Name, out string setting) ? setting :
                    property.GetCustomAttribute<DefaultValueAttribute>()?.Value ??
                    throw new ArgumentException($"Required connection string parameter \"{property.Name}\" is missing.");

                property.SetValue(settingsObject, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
            }
        }
    }
}
