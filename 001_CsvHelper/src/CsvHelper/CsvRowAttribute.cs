/*
 * Empty class-only marker; GetColumns makes every public property of a marked type a CSV column,
 * numbering unattributed ones after the highest index so far.
 */
using System;

namespace CsvHelper
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CsvRowAttribute : Attribute
    {
    }
}
