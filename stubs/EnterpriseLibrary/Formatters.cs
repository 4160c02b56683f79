// Stands in for Enterprise Library 5 Logging's formatters (Microsoft.Practices.EnterpriseLibrary.Logging.Formatters):
// a text formatter over a template with the tokens {timestamp(local)}, {category}, {message}, {severity},
// {newline} and {dictionary(...{key}...{value}...)}, the latter repeated for each extended property.
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Practices.EnterpriseLibrary.Logging.Formatters
{
    public interface ILogFormatter
    {
        string Format(LogEntry log);
    }

    public class TextFormatter : ILogFormatter
    {
        /// <summary>
        /// Only these tokens are replaced. Enterprise Library's TextFormatter also fills others
        /// such as {title}, {priority} and {eventid}, which this stub leaves as literal text.
        /// </summary>
        private static readonly Regex Token = new Regex(
            @"\{(timestamp\(local\)|category|message|severity|newline|dictionary\((?<item>.*?)\))\}", RegexOptions.Singleline);
        private static readonly Regex ItemToken = new Regex(@"\{(key|value|newline)\}");

        public TextFormatter(string template)
        {
            this.template = template;
        }

        private readonly string template;

        public string Format(LogEntry log)
        {
            return Token.Replace(template, match =>
            {
                switch (match.Groups[1].Value)
                {
                    case "timestamp(local)": return log.TimeStamp.ToLocalTime().ToString();
                    case "category": return string.Join(", ", log.Categories);
                    case "message": return log.Message;
                    case "severity": return log.Severity.ToString();
                    case "newline": return Environment.NewLine;
                    default:
                        return string.Concat(log.ExtendedProperties.Select(property => ItemToken.Replace(
                            match.Groups["item"].Value,
                            item => item.Groups[1].Value == "key" ? property.Key
                                : item.Groups[1].Value == "value" ? Convert.ToString(property.Value)
                                : Environment.NewLine)));
                }
            });
        }
    }
}
