/*
 * Exception for CFDI errors; the XML parser wraps parse failures in it, keeping the cause as inner
 * exception.
 */
using System;

namespace ZenviRel.Cfdi
{
    public class CfdiException : Exception
    {
        public CfdiException(string mensaje) : base(mensaje) { }
        public CfdiException(string mensaje, Exception inner) : base(mensaje, inner) { }
    }
}
