// Stands in for AE.Net.Mail.SearchCondition from the unserved AE.Net.Mail library.
using System.Collections.Generic;
using System.Linq;

namespace AE.Net.Mail
{
    /// <summary>
    /// A conjunction of IMAP search keys; built here as plain data so the caller's expressions compile and keep their meaning.
    /// </summary>
    public class SearchCondition
    {
        private readonly IReadOnlyList<string> _terms;

        private SearchCondition(IEnumerable<string> terms)
        {
            _terms = terms.ToList();
        }

        public static SearchCondition Undeleted() => new SearchCondition(new[] { "UNDELETED" });

        public static SearchCondition Unseen() => new SearchCondition(new[] { "UNSEEN" });

        public static SearchCondition From(string text) =>
            new SearchCondition(new[] { "FROM \"" + (text ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" });

        public SearchCondition And(params SearchCondition[] other) =>
            new SearchCondition(_terms.Concat(other.SelectMany(c => c._terms)));
    }
}
