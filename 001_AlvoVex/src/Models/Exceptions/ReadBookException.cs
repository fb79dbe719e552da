/*
 * Exception that only carries a caller-supplied message.
 */
using System;

namespace AlvoVex.Models.Exceptions
{
    public class ReadBookException : Exception
    {
        public ReadBookException(string message) : base(message) { }

    }
}
