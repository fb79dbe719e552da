/*
 * Two Realm service exceptions: one carrying no data, and one whose message records the instance
 * counter and keeps the original exception as inner.
 */
using System;

namespace AlvoVex.Models.Exceptions
{
    public class RealmInstanceIsNullException : Exception { }

    public class RealmServiceGetInstanceException : Exception
    {
        public RealmServiceGetInstanceException(Exception innerException, int instanceCounter) : base($"RealmService.GetInstance failed. RealmService.InstanceCounter={instanceCounter}", innerException)  {}
    }
}
