namespace HSUtils
{
    using System;
    using System.Reflection;

    /// <summary>
    /// Display text of an enum field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="value">Text of the field.</param>
        public StringValueAttribute(String value)
        {
            Value = value;
        }

        /// <summary>
        /// Text of the field.
        /// </summary>
        public String Value { get; }
    }

    /// <summary>
    /// Conversions between enum values and their StringValue texts.
    /// </summary>
    public static class StringValueExtensions
    {
        /// <summary>
        /// The StringValue text of the value's field; null where no field with a text has that value.
        /// </summary>
        /// <param name="value">Enum value.</param>
        /// <returns>The text, or null.</returns>
        public static String ToStringValue(this Enum value)
        {
            // Fields are searched by value, so an alias without a text (such as a MAX member)
            // does not hide the text of the member it aliases.
            foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                StringValueAttribute attribute = field.GetCustomAttribute<StringValueAttribute>();
                if (attribute != null && value.Equals(field.GetValue(null)))
                {
                    return attribute.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// The member of T whose StringValue text is the given text; default(T) where none is.
        /// </summary>
        /// <typeparam name="T">Enum type.</typeparam>
        /// <param name="text">StringValue text.</param>
        /// <returns>The member, or default(T).</returns>
        public static T ToEnum<T>(this String text) where T : struct, Enum
        {
            foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (field.GetCustomAttribute<StringValueAttribute>()?.Value == text)
                {
                    return (T)field.GetValue(null);
                }
            }

            return default(T);
        }
    }
}
