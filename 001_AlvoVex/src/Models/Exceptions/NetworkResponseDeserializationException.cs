/*
 * Wraps an exception raised while deserializing a network response, keeping it as the inner
 * exception.
 */
using System;

namespace AlvoVex.Models.Exceptions
{
    public class NetworkResponseDeserializationException : Exception
    {
        public NetworkResponseDeserializationException(Exception e) : base("NetworkResponseDeserializationException", e)
        {

        }
    }
}
