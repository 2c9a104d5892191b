using System;
using System.Collections.Generic;
using System.Linq;

namespace Dazzle.PNAgent.Parsing
{
    /// <summary>
    /// Splits a server description of the form "text KEYWORDS:word word name=value" into the
    /// text, the keywords and the name=value properties.
    /// </summary>
    public class DescriptionParser
    {
        private const string KeywordsMarker = "KEYWORDS:";

        public ParsedDescription ParseDescription(string rawDescription)
        {
            var parsed = new ParsedDescription();
            if (rawDescription == null)
                return parsed;
            int marker = rawDescription.IndexOf(KeywordsMarker, StringComparison.OrdinalIgnoreCase);
            if (marker < 0)
            {
                parsed.CleanedDescription = rawDescription.Trim();
                return parsed;
            }
            parsed.CleanedDescription = rawDescription.Substring(0, marker).Trim();
            parsed.KeywordAndPropertyString = rawDescription.Substring(marker + KeywordsMarker.Length).Trim();
            string[] words = parsed.KeywordAndPropertyString.Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries);
            parsed.Keywords = words.Where(w => !w.Contains("=")).ToList();
            parsed.Properties = new Properties(words.Where(w => w.Contains("=")));
            return parsed;
        }
    }

    public class ParsedDescription
    {
        public string CleanedDescription { get; internal set; }

        /// <summary>Null when the description has no keywords part.</summary>
        public IList<string> Keywords { get; internal set; }

        /// <summary>Null when the description has no keywords part.</summary>
        public Properties Properties { get; internal set; }

        public string KeywordAndPropertyString { get; internal set; }
    }

    /// <summary>The name=value properties of a description.</summary>
    public class Properties
    {
        private readonly List<KeyValuePair<string, string>> values;

        internal Properties(IEnumerable<string> pairs)
        {
            values = pairs.Select(p => p.Split(new[] { '=' }, 2))
                .Select(p => new KeyValuePair<string, string>(p[0], p[1])).ToList();
        }

        /// <summary>The values of every property with the name, ignoring case.</summary>
        public IEnumerable<string> GetPropertyValues(string name)
        {
            return values.Where(v => v.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(v => v.Value).ToList();
        }
    }
}
