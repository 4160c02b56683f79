/*
 * Maps a string to a bool for AutoMapper, also accepting "0" and "1".
 */
using System;
using AutoMapper;

namespace LogTransforms.Mapping.TypeConverters
{
    internal class StringToBooleanTypeConverter : ITypeConverter<string, bool>
    {
        public bool Convert(string source, bool destination, ResolutionContext context)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            if (source == "0")
                return false;
            if (source == "1")
                return true;

            // Anything else goes to bool.Parse, which ignores case and throws FormatException, for
            // example on "yes".
            return bool.Parse(source);
        }
    }
}
