using System;
using System.Globalization;
using System.Reflection;

namespace Adviser.NetStd.Library.Utilities
{
    public static class BinderUtility
    {
        /// <summary>
        /// Sets the property on obj to value converted to the property's type: Nullable&lt;X&gt; as X,
        /// an enum from its name or number, anything else in the current culture; a value that
        /// can't be converted throws.
        /// </summary>
        public static void Bind(PropertyInfo property, object obj, object value)
        {
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (!type.IsInstanceOfType(value))
            {
                value = type.IsEnum
                    ? Enum.Parse(type, value.ToString())
                    : Convert.ChangeType(value, type, CultureInfo.CurrentCulture);
            }
            property.SetValue(obj, value);
        }
    }
}
