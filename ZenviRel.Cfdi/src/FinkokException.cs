/*
 * Exception carrying a message and an optional inner exception, passed straight to the base
 * Exception constructors.
 */
using System;

namespace ZenviRel.Cfdi
{
    public class FinkokException : Exception
    {
        public FinkokException(string mensaje) : base(mensaje) { }
        public FinkokException(string mensaje, Exception inner) : base(mensaje, inner) { }
    }
}
