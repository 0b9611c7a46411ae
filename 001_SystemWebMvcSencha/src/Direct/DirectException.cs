/*
 * Signals a failed remote call. The parameterless form takes its message from a localized resource
 * key, and the other forms pass their message and inner exception to ApplicationException.
 */
using System;
using System.Text;

namespace System.Web.Mvc.Sencha.Direct
{
    public class DirectException : ApplicationException
    {

        public DirectException()
            : base( Loc.GetString("Exception_DirectGenericException") )
        {
        }
        public DirectException(string msg) : base(msg)
        {
        }
        public DirectException(string msg, Exception innerException) : base(msg, innerException)
        {
        }
    }
}
