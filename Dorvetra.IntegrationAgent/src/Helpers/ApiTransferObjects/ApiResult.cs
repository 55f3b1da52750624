using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent.Helpers.ApiTransferObjects
{
    /// <summary>
    /// A page of API results: TotalCount is the full count, while Data may hold fewer items.
    /// </summary>
    public class ApiResult<T>
    {
        public int TotalCount { get; set; }
        public List<T> Data { get; set; }
    }
}
