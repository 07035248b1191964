using System;

namespace ZenviRel.Services
{
    /// <summary>
    /// Both constructors only forward the message and inner exception to Exception.
    /// </summary>
    public class TimbradoException : Exception
    {
        public TimbradoException(string mensaje) : base(mensaje) { }
        public TimbradoException(string mensaje, Exception inner) : base(mensaje, inner) { }
    }
}
