using System;

namespace HSUtils
{
    /// <summary>
    /// String helpers used while parsing the smart card registry XML.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Parses the string as the name of a member of the enum <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <returns></returns>
        public static T ToEnum<T>(this string value) where T : struct, Enum
        {
            return Enum.Parse<T>(value);
        }
    }
}
