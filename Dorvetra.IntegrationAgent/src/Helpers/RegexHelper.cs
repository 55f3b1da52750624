using System;
using System.Text.RegularExpressions;

namespace Dorvetra.IntegrationAgent.Helpers
{
    public static class RegexHelper
    {
        private static readonly Regex ValidDatasourceTableName = new Regex(@"^[\w\- ]+$");

        /// <summary>
        /// Table and database names are pasted into SQL text and file names, so only letters,
        /// digits, underscores, hyphens and spaces are allowed.
        /// </summary>
        public static void ThrowOnInvalidDatasourceTableName(string name)
        {
            if (string.IsNullOrEmpty(name) || !ValidDatasourceTableName.IsMatch(name))
                throw new ArgumentException("Invalid datasource or table name: \"" + name + "\"");
        }
    }
}
