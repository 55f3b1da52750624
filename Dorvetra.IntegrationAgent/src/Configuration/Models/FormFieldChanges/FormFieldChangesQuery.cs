/*
 * An integer LastPosition plus two string lists. The lists have no default value, so they may be
 * null.
 */
using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent.Configuration.Models.FormFieldChanges
{
    public class FormFieldChangesQuery
    {
        public int LastPosition { get; set; }
        public IList<string> ApplicationIds { get; set; }
        public IList<string> FormFieldDataIds { get; set; }
    }
}
