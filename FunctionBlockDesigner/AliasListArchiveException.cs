/*
 * Exception signalling an unreadable alias list file; its constructors forward a message and
 * optional cause to ApplicationException.
 */
using System;

namespace FunctionBlockDesigner
{
    public class AliasListArchiveException : ApplicationException
    {
        /// <summary>
        /// The parameterless form supplies a fixed default message.
        /// </summary>
        public AliasListArchiveException()
            : base("Attempted to read an invalid alias list file")
        {
        }

        public AliasListArchiveException(string strMessage)
            : base(strMessage)
        {
        }
        public AliasListArchiveException(string strMessage, Exception innerException)
            : base(strMessage, innerException)
        {
        }

    }
}
