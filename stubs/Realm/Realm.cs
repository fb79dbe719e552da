// Stand-in for Realm (Realms): an open realm, the calls the app makes on its object store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Realms
{
    /// <summary>
    /// Every instance on the same file shares one store: the objects it hands out are the live
    /// stored objects, changed inside Write and saved when the write commits.
    /// </summary>
    public sealed class Realm : IDisposable
    {
        private readonly Store _store;
        private readonly JObject _frozen;
        private Dictionary<string, List<object>> _dynamic;
        private bool _disposed;

        /// <summary>
        /// With a store: the live realm. Without: a migration's OldRealm over the stored JSON.
        /// </summary>
        internal Realm(Store store, JObject frozen)
        {
            _store = store;
            _frozen = frozen;
        }

        public bool IsInTransaction => Live.InTransaction;

        private Store Live
        {
            get
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(Realm));
                }
                return _store ?? throw new InvalidOperationException("A migration's OldRealm is only read, through All(className).");
            }
        }

        /// <summary>
        /// Without a configuration, the file is default.realm under LocalApplicationData.
        /// </summary>
        public static Realm GetInstance(RealmConfigurationBase config = null)
        {
            return new Realm(Store.Open(config ?? new RealmConfiguration()), null);
        }

        public void Write(Action action) => Live.Write(action);

        /// <summary>
        /// Each run of the query reads the objects stored at that moment.
        /// </summary>
        public IQueryable<T> All<T>() where T : RealmObject => new LiveObjects<T>(Live).AsQueryable();

        /// <summary>
        /// The stored objects of a class by name, read as dynamic (their stored properties by name).
        /// </summary>
        public IQueryable<dynamic> All(string className)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(Realm));
            }
            var objects = _frozen != null ? _dynamic ??= Store.ReadDynamic(_frozen) : Store.ReadDynamic(_store.ToJson());
            return (objects.TryGetValue(className, out var found) ? found : new List<object>()).AsQueryable();
        }

        public T Find<T>(string primaryKey) where T : RealmObject => (T)Live.Find(typeof(T), primaryKey);

        public T Add<T>(T obj, bool update = false) where T : RealmObject => (T)Live.Add(obj, update);

        public void Remove(RealmObject obj) => Live.Remove(new[] { obj });

        public void RemoveRange<T>(IQueryable<T> range) where T : RealmObject => Live.Remove(range.ToList());

        public void RemoveAll<T>() where T : RealmObject => Live.Remove(Live.Objects<T>());

        public void Dispose()
        {
            _disposed = true;
        }

        private sealed class LiveObjects<T> : IEnumerable<T> where T : RealmObject
        {
            private readonly Store _store;

            public LiveObjects(Store store)
            {
                _store = store;
            }

            public IEnumerator<T> GetEnumerator() => _store.Objects<T>().GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
