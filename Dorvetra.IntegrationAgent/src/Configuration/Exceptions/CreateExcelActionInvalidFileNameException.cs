/*
 * Exception subclass that only passes its message to the base Exception class.
 */
using System;

namespace Dorvetra.IntegrationAgent.Configuration.Exceptions
{
    public class CreateExcelActionInvalidFileNameException : Exception
    {
        public CreateExcelActionInvalidFileNameException(string message) : base(message) { }
    }


}
