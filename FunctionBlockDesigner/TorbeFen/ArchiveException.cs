/*
 * An ApplicationException subtype whose parameterless constructor supplies a fixed
 * invalid-configuration message, while the other constructors pass the caller's message and cause
 * to the base class unchanged.
 */
using System;

namespace TorbeFen
{
    public class ArchiveException : ApplicationException
    {
        public ArchiveException() : base("Attempted to read an invalid Configuration")
        {
        }

        public ArchiveException(string strMessage)
            : base(strMessage)
        {
        }

        /// <summary>
        /// Keeps the wrapped failure reachable through InnerException.
        /// </summary>
        public ArchiveException(string strMessage, Exception innerException)
            : base(strMessage, innerException)
        {
        }

    }
}
