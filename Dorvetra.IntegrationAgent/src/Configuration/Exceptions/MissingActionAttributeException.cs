/*
 * Exception subclass whose constructor just forwards a message to Exception.
 */
using System;

namespace Dorvetra.IntegrationAgent.Configuration.Exceptions
{
    public class MissingActionAttributeException : Exception
    {
        public MissingActionAttributeException(string message) : base(message) { }
    }


}
