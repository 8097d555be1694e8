/*
 * Exception for an invalid configuration read, forwarding a message and optional inner cause to
 * ApplicationException.
 */
using System;

namespace FunctionBlockDesigner
{
    public class XmlArchiveException : ApplicationException
    {
        /// <summary>
        /// Without arguments, a fixed default message is used.
        /// </summary>
        public XmlArchiveException()
            : base("Attempted to read an invalid configuration")
        {
        }

        public XmlArchiveException(string strMessage)
            : base(strMessage)
        {
        }
        public XmlArchiveException(string strMessage, Exception innerException)
            : base(strMessage, innerException)
        {
        }

    }
}
