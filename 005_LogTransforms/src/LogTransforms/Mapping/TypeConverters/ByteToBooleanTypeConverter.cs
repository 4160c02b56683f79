/*
 * Maps a nullable byte to a nullable bool for AutoMapper, passing null through.
 */
using System;
using AutoMapper;

namespace LogTransforms.Mapping.TypeConverters
{
    internal class ByteToBooleanTypeConverter : ITypeConverter<byte?, bool?>
    {
        public bool? Convert(byte? source, bool? destination, ResolutionContext context)
        {
            if (source == null)
                return null;

            // Nonzero gives true: 0 is false, 2 is true.
            return System.Convert.ToBoolean(source);
        }
    }
}
