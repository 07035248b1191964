/*
 * Exception raised while loading a CSD: a missing file, an invalid certificate or a key that
 * cannot be opened.
 */
using System;

namespace ZenviRel.Cfdi
{
    public class CsdException : Exception
    {
        public CsdException(string mensaje) : base(mensaje) { }
        public CsdException(string mensaje, Exception inner) : base(mensaje, inner) { }
    }
}
