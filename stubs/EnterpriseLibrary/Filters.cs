// Stands in for Enterprise Library 5 Logging's filters (Microsoft.Practices.EnterpriseLibrary.Logging.Filters).
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Practices.EnterpriseLibrary.Logging.Filters
{
    public interface ILogFilter
    {
        /// <summary>True when the entry is to be logged.</summary>
        bool Filter(LogEntry log);
    }

    public enum CategoryFilterMode
    {
        AllowAllExceptDenied,
        DenyAllExceptAllowed
    }

    /// <summary>Lets an entry through by whether any of its categories is in the filter's list.</summary>
    public class CategoryFilter : ILogFilter
    {
        private readonly ICollection<string> categoryFilters;
        private readonly CategoryFilterMode categoryFilterMode;

        public CategoryFilter(string name, ICollection<string> categoryFilters, CategoryFilterMode categoryFilterMode)
        {
            this.categoryFilters = categoryFilters;
            this.categoryFilterMode = categoryFilterMode;
        }

        public bool Filter(LogEntry log)
        {
            bool listed = log.Categories.Any(categoryFilters.Contains);
            return categoryFilterMode == CategoryFilterMode.DenyAllExceptAllowed ? listed : !listed;
        }
    }
}
