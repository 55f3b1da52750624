/*
 * Exception subclass that forwards a message to its base.
 */
using System;

namespace Dorvetra.IntegrationAgent.Configuration.Exceptions
{
    public class MissingActionResultException : Exception
    {
        public MissingActionResultException(string message) : base(message) { }
    }
}
