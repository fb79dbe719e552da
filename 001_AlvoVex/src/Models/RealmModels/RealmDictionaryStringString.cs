/*
 * Persists a string-to-string dictionary in Realm as two parallel lists, where index i of Keys
 * pairs with index i of Values. Instances are built from a dictionary or copied from another
 * instance, and ToDictionary rebuilds the pairs by index.
 */
using System.Collections.Generic;
using System.Linq;
using Realms;

namespace AlvoVex.Models.RealmModels
{
    [Preserve(AllMembers = true)]
    public class RealmDictionaryStringString : RealmObject
    {
        [Preserve]
        public IList<string> Keys { get; }

        [Preserve]
        public IList<string> Values { get; }

        [Preserve]
        public RealmDictionaryStringString()
        {
        }

        public RealmDictionaryStringString(IDictionary<string, string> dictionary)
        {
            Keys = dictionary.Keys.ToList();
            // Values are looked up through the key list so both lists share the same order.
            Values = Keys.Select(k => dictionary[k]).ToList();
        }

        public RealmDictionaryStringString(RealmDictionaryStringString realmISBNs)
        {
            // New lists are made so the copy does not share list instances with the source.
            Keys = new List<string>(realmISBNs.Keys);
            Values = new List<string>(realmISBNs.Values);
        }

        public Dictionary<string, string> ToDictionary()
        {
            var result = new Dictionary<string, string>();
            // A repeated key makes Add throw, and a Values list shorter than Keys makes the index
            // throw.
            for (int i = 0; i < Keys.Count; i++)
            {
                result.Add(Keys[i], Values[i]);
            }
            return result;
        }
    }
}
