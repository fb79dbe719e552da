// Stand-in for Android.OS.Bundle and Android.OS.Message (Mono.Android): saved state and message holders.
using System.Collections.Generic;

namespace Android.OS
{
    /// <summary>
    /// Stores only strings, unlike Android's Bundle, which holds many value types.
    /// </summary>
    public sealed class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public ICollection<string> KeySet()
        {
            return _values.Keys;
        }

        public void PutString(string key, string value)
        {
            _values[key] = value;
        }

        public string GetString(string key)
        {
            return _values.TryGetValue(key, out var value) ? value as string : null;
        }
    }

    public sealed class Message : Java.Lang.Object
    {
        public Java.Lang.Object Obj { get; set; }
    }
}
