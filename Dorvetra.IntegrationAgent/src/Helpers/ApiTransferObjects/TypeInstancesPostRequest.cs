using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent.Helpers.ApiTransferObjects
{
    /// <summary>
    /// Request body for posting or deleting values of one type namespace; Values starts empty.
    /// </summary>
    public class TypeInstancesPostRequest
    {
        public string Namespace { get; set; }
        public List<TypeInstance> Values { get; set; }

        public TypeInstancesPostRequest()
        {
            Values = new List<TypeInstance>();
        }

        public class TypeInstance
        {
            public string key { get; set; }
            public string name { get; set; }
            public string description { get; set; }
        }
    }
}
