using System;

namespace Dorvetra.IntegrationAgent.Configuration.Exceptions
{
    /// <summary>
    /// handle exceptions when calling the Dorvetra API
    /// </summary>
    public class DorvetraApiCallException: Exception
    {
        /// <summary>
        /// Keeps only the message; no inner exception is carried.
        /// </summary>
        public DorvetraApiCallException(string message) : base(message) { }
    }
}
