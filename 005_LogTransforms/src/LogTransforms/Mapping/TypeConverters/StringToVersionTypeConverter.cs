/*
 * Maps a string like "1.2.3" to a Version for AutoMapper; null throws.
 */
using System;
using AutoMapper;

namespace LogTransforms.Mapping.TypeConverters
{
    internal class StringToVersionTypeConverter : ITypeConverter<string, Version>
    {
        public Version Convert(string source, Version destination, ResolutionContext context)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            // Version.Parse needs two to four numeric parts, so "1" throws.
            return Version.Parse(source);
        }
    }
}
