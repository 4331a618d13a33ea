/*
 * Carries the message of a failed bootload step up to the caller.
 */
using System;

namespace CANLib
{
    public class CANBootloadException : Exception
    {
        public CANBootloadException(string message) : base(message) { }
    }
}
