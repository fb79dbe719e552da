// Stand-in for Realm (Realms): the attributes the models carry.
using System;

namespace Realms
{
    /// <summary>
    /// Marks the property whose value identifies an object: Find and Add(obj, update: true) match on it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PrimaryKeyAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a property that is not stored.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IgnoredAttribute : Attribute
    {
    }

    /// <summary>
    /// Keeps members from a linker; it has no effect on the store.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
    }
}
