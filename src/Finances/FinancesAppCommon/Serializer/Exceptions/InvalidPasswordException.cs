/*
 * Thrown when a document demands a password and the supplied one differs.
 */
using System;

namespace FinancesAppCommon.Serializer.Exceptions
{
    public class InvalidPasswordException : Exception
    {
        public InvalidPasswordException() {}
    }
}
