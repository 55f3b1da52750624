// Stands in for AE.Net.Mail.SearchCondition from the unserved AE.Net.Mail library.
using MailKit.Search;

namespace AE.Net.Mail
{
    /// <summary>
    /// A conjunction of IMAP search keys, held as the MailKit query that ImapClient hands on.
    /// </summary>
    public class SearchCondition
    {
        internal SearchQuery Query { get; }

        private SearchCondition(SearchQuery query)
        {
            Query = query;
        }

        public static SearchCondition Undeleted() => new SearchCondition(SearchQuery.NotDeleted);

        public static SearchCondition Unseen() => new SearchCondition(SearchQuery.NotSeen);

        public static SearchCondition From(string text) => new SearchCondition(SearchQuery.FromContains(text ?? string.Empty));

        public SearchCondition And(params SearchCondition[] other)
        {
            var query = Query;
            foreach (var condition in other)
                query = query.And(condition.Query);
            return new SearchCondition(query);
        }
    }
}
