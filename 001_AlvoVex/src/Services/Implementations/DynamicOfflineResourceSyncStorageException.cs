/*
 * Defines an internal exception type that adds no state of its own and passes any message and
 * inner exception to Exception.
 */
using System;

namespace AlvoVex.Services.Implementations
{
    internal class DynamicOfflineResourceSyncStorageException : Exception
    {
        /// <summary>
        /// With no arguments, Message falls back to the base class default text.
        /// </summary>
        public DynamicOfflineResourceSyncStorageException()
        { }

        public DynamicOfflineResourceSyncStorageException(string message, Exception exception)
            : base(message, exception)
        { }

        public DynamicOfflineResourceSyncStorageException(string message) : base(message)
        { }
    }
}
