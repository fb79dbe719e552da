/*
 * Exception for a token that does not split into at least three dot-separated parts; it carries
 * the parameter name.
 */
using System;

namespace AlvoVex.Helpers
{
    public class InvalidTokenPartsException : ArgumentOutOfRangeException
    {
        public InvalidTokenPartsException(string paramName) : base(paramName, "Token must consist of 3 delimited by dot parts.")
        {
        }
    }
}
