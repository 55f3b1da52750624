/*
 * Flat record of string fields. The dates are kept as strings, so any parsing is left to whoever
 * reads them.
 */
namespace Dorvetra.IntegrationAgent.Configuration.Models.Bali1
{
    public class WorkitemResult
    {
        public string InstanceId { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public string CreatedDate { get; set; }
        public string CompletedDate { get; set; }
        public string CompletedBy { get; set; }
        public string DeadlineDate { get; set; }
    }
}
