// Stand-in for Realm (Realms): the list behind a model's IList property.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Realms
{
    internal interface IRealmList
    {
        RealmObject Owner { get; }

        IEnumerable<object> Items { get; }

        /// <summary>
        /// Replaces the contents without the transaction check: for the store's own loading.
        /// </summary>
        void Reset(IEnumerable<object> items);

        void RemoveWhere(Func<object, bool> match);
    }

    /// <summary>
    /// Every change puts a new array in place, so readers on other threads and enumerations in
    /// progress (also one that removes the items it walks over) see a consistent copy. Once the
    /// owner is managed, changes need the write transaction and added objects join the store.
    /// </summary>
    internal sealed class RealmList<T> : IList<T>, IReadOnlyList<T>, IRealmList
    {
        private readonly RealmObject _owner;
        private volatile T[] _items = Array.Empty<T>();

        public RealmList(RealmObject owner)
        {
            _owner = owner;
        }

        public T this[int index]
        {
            get => _items[index];
            set
            {
                value = Manage(value);
                var items = (T[])_items.Clone();
                items[index] = value;
                _items = items;
            }
        }

        public int Count => _items.Length;

        public bool IsReadOnly => false;

        public RealmObject Owner => _owner;

        public IEnumerable<object> Items => _items.Cast<object>();

        public void Add(T item)
        {
            item = Manage(item);
            _items = _items.Append(item).ToArray();
        }

        public void Insert(int index, T item)
        {
            item = Manage(item);
            var items = _items.ToList();
            items.Insert(index, item);
            _items = items.ToArray();
        }

        public void RemoveAt(int index)
        {
            CheckWritable();
            var items = _items.ToList();
            items.RemoveAt(index);
            _items = items.ToArray();
        }

        public bool Remove(T item)
        {
            var index = IndexOf(item);
            if (index < 0)
            {
                return false;
            }
            RemoveAt(index);
            return true;
        }

        public void Clear()
        {
            CheckWritable();
            _items = Array.Empty<T>();
        }

        public int IndexOf(T item) => Array.IndexOf(_items, item);

        public bool Contains(T item) => IndexOf(item) >= 0;

        public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Reset(IEnumerable<object> items)
        {
            _items = items.Cast<T>().ToArray();
        }

        public void RemoveWhere(Func<object, bool> match)
        {
            var items = _items;
            if (items.Any(i => match(i)))
            {
                _items = items.Where(i => !match(i)).ToArray();
            }
        }

        private void CheckWritable()
        {
            _owner?.Store?.RequireTransaction();
        }

        private T Manage(T item)
        {
            var store = _owner?.Store;
            if (store == null)
            {
                return item;
            }
            store.RequireTransaction();
            return typeof(RealmObject).IsAssignableFrom(typeof(T)) ? (T)(object)store.Add((RealmObject)(object)item, true) : item;
        }
    }
}
