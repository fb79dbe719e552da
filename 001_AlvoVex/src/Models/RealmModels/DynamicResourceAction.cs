/*
 * Byte-backed action kinds for a dynamic resource, with None as zero.
 */
using Realms;

namespace AlvoVex.Models.RealmModels
{
    public enum DynamicResourceAction : byte
    {
        None,
        Create,
        Update,
        Delete
    }
}
