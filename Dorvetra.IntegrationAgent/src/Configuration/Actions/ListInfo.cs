using System;
using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent.Configuration.Actions {
    /// <summary>
    /// A list's type and columns, as the lists API returns them; read by GetBaliListAction.
    /// </summary>
    public class ListInfo {
        public string Type { get; set; }
        public List<Column> Columns { get; set; }
    }

    public class Column {
        public int DataIndex { get; set; }
        public string Name { get; set; }
        public string Datatype { get; set; }
        public bool Hidden { get; set; }
        public string Heading { get; set; }
    }

}
