/*
 * FormQuery holds a data id and a list of filters, each a name, operator, value and scope string.
 * The constructor starts the filter list empty, so it is not null until reassigned.
 */
using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent.Configuration.Models.Bali1
{
    public class FormQuery
    {
        public FormQuery()
        {
            FieldFilters = new List<FieldFilterQuery>();
        }

        public string DataId { get; set; }
        public List<FieldFilterQuery> FieldFilters { get; set; }
    }

    public class FieldFilterQuery
    {
        public string Name { get; set; }
        public string Operator { get; set; }
        public string Value { get; set; }
        public string Scope { get; set; }
    }
}
