/*
 * Exception with no message or data of its own; only its type carries meaning.
 */
using System;

namespace AlvoVex.Models.Exceptions
{
    public class UnsupportedStatusCodeException : Exception
    {
        public UnsupportedStatusCodeException() { }
    }
}
