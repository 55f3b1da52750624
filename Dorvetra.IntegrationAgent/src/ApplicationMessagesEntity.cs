/*
 * Holds one stored queue message: its id, target queue name, message text and creation time.
 */
using System;

namespace Dorvetra.IntegrationAgent
{
    public class ApplicationMessagesEntity
    {
        public Guid Id { get; set; }
        public string QueueName { get; set; }
        public string Message { get; set; }
        public DateTime Created { get; set; }
    }
}
