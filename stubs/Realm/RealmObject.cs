// Stand-in for Realm (Realms): the base class of stored models; a managed instance is the live object itself.
using System;

namespace Realms
{
    public abstract class RealmObject
    {
        /// <summary>
        /// Gives every list property that is still null an empty list, so the models' get-only
        /// lists are never null.
        /// </summary>
        protected RealmObject()
        {
            foreach (var property in ClassSchema.Of(GetType()).Properties)
            {
                if (property.Kind == PropertyKind.List && property.Get(this) == null)
                {
                    property.Set(this, NewList(property.ElementType, this));
                }
            }
        }

        /// <summary>
        /// The store that manages this object, or null while it is unmanaged or after its removal.
        /// </summary>
        internal Store Store { get; set; }

        /// <summary>
        /// The object's identity in the file; links and lists refer to objects by it.
        /// </summary>
        internal long Id { get; set; }

        internal static IRealmList NewList(Type elementType, RealmObject owner)
        {
            return (IRealmList)Activator.CreateInstance(typeof(RealmList<>).MakeGenericType(elementType), owner);
        }
    }
}
