/*
 * Turns a long count of seconds since the Unix epoch into a UTC DateTime for AutoMapper member
 * mappings, using one conversion for four source and destination pairs.
 */
using AutoMapper;
using LogTransforms.Summary.Xml;
using System;

namespace LogTransforms.Mapping.ValueResolvers
{
    /// <summary>
    /// Each Resolve ignores the source and destination objects and the current destination value;
    /// only the long member affects the result.
    /// </summary>
    internal class LongToDateTimeValueResolver : IMemberValueResolver<nbklogError, LogError, long, DateTime>,
        IMemberValueResolver<nbklogWarning, LogWarning, long, DateTime>,
        IMemberValueResolver<nbklogInfo, LogInfo, long, DateTime>,
        IMemberValueResolver<nbklogExtraInfo, LogInfo, long, DateTime>

    {
        /// <summary>
        /// AddSeconds keeps this UTC Kind, so every resolved value is UTC.
        /// </summary>
        readonly DateTime epochDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public DateTime Resolve(nbklogError source, LogError destination, long sourceMember, DateTime destMember,
            ResolutionContext context)
        {
            // For example, 86400 gives one day after the epoch and negative values give earlier
            // times; a result outside DateTime's range makes AddSeconds throw
            // ArgumentOutOfRangeException.
            return epochDateTime.AddSeconds(sourceMember);
        }

        public DateTime Resolve(nbklogWarning source, LogWarning destination, long sourceMember, DateTime destMember,
            ResolutionContext context)
        {
            return epochDateTime.AddSeconds(sourceMember);
        }

        public DateTime Resolve(nbklogInfo source, LogInfo destination, long sourceMember, DateTime destMember,
            ResolutionContext context)
        {
            return epochDateTime.AddSeconds(sourceMember);
        }

        /// <summary>
        /// Extra-info entries resolve into the same LogInfo destination type as plain info entries.
        /// </summary>
        public DateTime Resolve(nbklogExtraInfo source, LogInfo destination, long sourceMember, DateTime destMember,
            ResolutionContext context)
        {
            return epochDateTime.AddSeconds(sourceMember);
        }
    }
}
