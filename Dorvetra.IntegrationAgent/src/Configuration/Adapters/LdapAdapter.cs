using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration.Adapters
{
    class LdapAdapter : IAdapter
    {

        #region Globals
        private string _directoryEntryPath;
        private bool _recursive;
        private string _username;
        private string _password;
        private bool _currentUser;
        private bool _useSsl;
        #endregion

        #region Implementation of IAdapter
        /// <summary>
        /// The directoryentrypath, recursive, username and password keys are read with the indexer,
        /// so each must be present, while currentuser is optional. A recursive or currentuser text
        /// that bool.TryParse rejects leaves the flag false.
        /// </summary>
        public void Initialize(IConfigSettings config, IDictionary<string, string> settings)
        {
            _directoryEntryPath = settings["directoryentrypath"];

            bool.TryParse(settings["recursive"], out _recursive);
            _username = settings["username"];
            _password = settings["password"];

            if (settings.ContainsKey("currentuser"))
            {
                bool.TryParse(settings["currentuser"], out _currentUser);
            }

            if (!string.IsNullOrEmpty(_directoryEntryPath) && _directoryEntryPath.StartsWith("ldaps://", StringComparison.OrdinalIgnoreCase))
            {
                _useSsl = true;
                _directoryEntryPath = "LDAP://" + _directoryEntryPath.Substring("ldaps://".Length);
            }
        }

        public DataTable Query(string query, List<string> fields, object[] dbParameters)
        {
            DataTable newTable = new DataTable();

            DirectoryEntry de;
            if (_useSsl)
            {
                // With currentuser set, null credentials are passed so the bind uses the process's
                // own identity. Encryption asks for an SSL channel and Secure asks for negotiated
                // authentication.
                if (_currentUser)
                {
                    de = new DirectoryEntry(_directoryEntryPath, null, null, AuthenticationTypes.Encryption | AuthenticationTypes.Secure);
                }
                else
                {
                    de = new DirectoryEntry(_directoryEntryPath, _username, _password, AuthenticationTypes.Encryption | AuthenticationTypes.Secure);
                }
            }
            else
            {
                // Without SSL, currentuser uses the path-only constructor and otherwise the stored
                // credentials are used, in both cases with default authentication types.
                if (_currentUser)
                {
                    de = new DirectoryEntry(_directoryEntryPath);
                }
                else
                {
                    de = new DirectoryEntry(_directoryEntryPath, _username, _password);
                }
            }

            // The DirectorySearcher that is doing most of the work.
            DirectorySearcher dsrch = new DirectorySearcher(de);
            // Paginate results
            dsrch.PageSize = 1000;

            // When fields is null nothing is added to PropertiesToLoad, so the server returns
            // every property of each object.
            if (fields != null)
            {
                foreach (var field in fields)
                {
                    dsrch.PropertiesToLoad.Add(field);
                }
            }

            // OneLevel searches only the direct children of the entry, while Subtree also descends
            // below them.
            if (_recursive)
            {
                dsrch.SearchScope = SearchScope.Subtree;
            }
            else
            {
                dsrch.SearchScope = SearchScope.OneLevel;
            }

            // An empty query keeps the searcher's default filter, which matches every object.
            if (!string.IsNullOrEmpty(query))
            {
                dsrch.Filter = query;
            }

            using (SearchResultCollection src = dsrch.FindAll())
            {
                // Columns come from the requested fields, so they exist even when no result has
                // a value; a property a result brings beyond them gets its column when met.
                foreach (string name in (fields ?? new List<string>()).Where(f => !newTable.Columns.Contains(f)))
                {
                    newTable.Columns.Add(name);
                }

                foreach (SearchResult result in src)
                {
                    DataRow row = newTable.NewRow();
                    foreach (string propertyName in result.Properties.PropertyNames)
                    {
                        if (!newTable.Columns.Contains(propertyName))
                        {
                            newTable.Columns.Add(propertyName);
                        }
                        // The value is read from the result's DirectoryEntry. Its
                        // PropertyValueCollection gives Value as null, the single object, or an
                        // array when there are several values.
                        PropertyValueCollection pvc = result.GetDirectoryEntry().Properties[propertyName];
                        // A first value that is an array is cast to bytes, and each byte becomes
                        // two lowercase hex digits, so bytes 0x0A and 0xFF give "0aff".
                        if (pvc.Value != null && pvc[0].GetType().IsArray)
                        {
                            // Build human readable hash
                            StringBuilder sb = new StringBuilder();
                            foreach (var s in (byte[])pvc.Value)
                            {
                                sb.Append(string.Format("{0:x2}", s));
                            }
                            row[propertyName] = sb.ToString();
                        }
                        else
                        {
                            // Values are appended in order: values A and B give "A" on the first
                            // pass and "A;B" on the second. With no values the cell stays DBNull.
                            for (int i = 0; i < pvc.Count; i++)
                            {
                                if (i > 0)
                                {
                                    row[propertyName] = row[propertyName].ToString() + ";" + pvc[i]; // Store a semi-colon seperated list when there are multiple values
                                }
                                else
                                {
                                    row[propertyName] = pvc[i].ToString();
                                }
                            }
                        }
                    }
                    newTable.Rows.Add(row);
                }
            }

            return newTable;
        }

        #endregion

    }
}
