// Stand-in for Realm (Realms): one process-wide object store per file, written as JSON on every commit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Realms
{
    /// <summary>
    /// The live objects of one file. The file: { "version": n, "classes": { "Class": { "properties":
    /// { "Prop": "System.Int64?" | "link:Class" | "list:link:Class" | "list:System.String" ... },
    /// "objects": [ { "$id": 1, "Prop": value ... } ] } } }, links and list items of objects written
    /// as the target's $id. A class becomes objects the first time it is used; until then its JSON
    /// is kept and written back as read. One lock guards it all; a write transaction holds it from
    /// its start to its commit or rollback.
    /// </summary>
    internal sealed class Store
    {
        private static readonly Dictionary<string, Store> _stores = new Dictionary<string, Store>();
        private static readonly object _nullKey = new object();

        private readonly object _lock = new object();
        private readonly string _path;
        private readonly Dictionary<Type, Table> _tables = new Dictionary<Type, Table>();
        // Every managed object by id, and those removed since the last commit (a rollback takes them back).
        private readonly Dictionary<long, RealmObject> _known = new Dictionary<long, RealmObject>();
        private JObject _raw;
        private long _nextId;
        private ulong _version;
        private bool _writing;

        private Store(string path)
        {
            _path = path;
            _raw = Load();
            _nextId = 1 + _raw.Properties().SelectMany(c => c.Value["objects"]).Select(o => (long)o["$id"]).DefaultIfEmpty().Max();
        }

        /// <summary>
        /// True on the thread that runs the open write transaction.
        /// </summary>
        public bool InTransaction => Monitor.IsEntered(_lock) && _writing;

        /// <summary>
        /// Every GetInstance on the same path gets this one store and its live objects, which any
        /// thread may then use. Realm instead confines each instance, and the objects read through
        /// it, to the thread that opened it.
        /// </summary>
        public static Store Open(RealmConfigurationBase config)
        {
            Store store;
            lock (_stores)
            {
                if (!_stores.TryGetValue(config.DatabasePath, out store))
                {
                    store = new Store(config.DatabasePath);
                    _stores[config.DatabasePath] = store;
                }
            }
            store.Upgrade(config);
            return store;
        }

        public void RequireTransaction()
        {
            if (!InTransaction)
            {
                throw new InvalidOperationException("Managed objects can only be changed inside a write transaction.");
            }
        }

        /// <summary>
        /// A Write inside the open transaction on the same thread joins it. An exception from the
        /// action (or from saving) undoes every change of the transaction and is rethrown.
        /// </summary>
        public void Write(Action action)
        {
            lock (_lock)
            {
                // A Write begun inside the open transaction only runs its action within it,
                // whereas Realm throws when a write is begun on a realm that is already in a
                // transaction.
                if (_writing)
                {
                    action();
                    return;
                }
                _writing = true;
                try
                {
                    action();
                    Commit();
                }
                catch
                {
                    Rollback();
                    throw;
                }
                finally
                {
                    _writing = false;
                }
            }
        }

        public List<T> Objects<T>() where T : RealmObject
        {
            lock (_lock)
            {
                return EnsureTable(typeof(T)).Objects.Cast<T>().ToList();
            }
        }

        public RealmObject Find(Type type, object key)
        {
            lock (_lock)
            {
                var table = EnsureTable(type);
                if (table.Schema.PrimaryKey == null)
                {
                    throw new InvalidOperationException($"{table.Schema.Name} has no primary key.");
                }
                return table.ByKey.TryGetValue(key ?? _nullKey, out var obj) ? obj : null;
            }
        }

        /// <summary>
        /// Manages obj and the objects it links to. With update, an object whose primary key is
        /// stored already has its values copied onto the stored instance, which is returned (it
        /// stays the one live object of that key).
        /// </summary>
        public RealmObject Add(RealmObject obj, bool update)
        {
            RequireTransaction();
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }
            if (obj.Store == this)
            {
                return obj;
            }
            if (obj.Store != null)
            {
                throw new InvalidOperationException("The object is managed by another realm.");
            }
            var table = EnsureTable(obj.GetType());
            RealmObject target = null;
            if (table.Schema.PrimaryKey != null && table.ByKey.TryGetValue(KeyOf(obj, table.Schema), out target) && !update)
            {
                throw new InvalidOperationException($"A {table.Schema.Name} with the primary key '{table.Schema.PrimaryKey.Get(obj)}' is stored already.");
            }
            if (target == null)
            {
                target = obj;
                Attach(obj, _nextId++, table);
                if (table.Schema.PrimaryKey != null)
                {
                    table.ByKey[KeyOf(obj, table.Schema)] = obj;
                }
            }
            foreach (var property in table.Schema.Properties)
            {
                var value = property.Get(obj);
                if (property.Kind == PropertyKind.List)
                {
                    SetList(property, target, value, update);
                }
                else if (property.Kind == PropertyKind.Link)
                {
                    property.Set(target, value == null ? null : Add((RealmObject)value, update));
                }
                else if (target != obj)
                {
                    property.Set(target, value);
                }
            }
            return target;
        }

        /// <summary>
        /// Removes the objects from the store and from every link and list that holds them.
        /// </summary>
        public void Remove(IEnumerable<RealmObject> objects)
        {
            RequireTransaction();
            var removed = new HashSet<RealmObject>();
            foreach (var obj in objects)
            {
                if (obj == null)
                {
                    throw new ArgumentNullException(nameof(obj));
                }
                if (!removed.Contains(obj) && obj.Store != this)
                {
                    throw new InvalidOperationException("The object is not managed by this realm (never added, or removed already).");
                }
                removed.Add(obj);
                obj.Store = null;
                var table = _tables[obj.GetType()];
                if (table.Schema.PrimaryKey != null && table.ByKey.TryGetValue(KeyOf(obj, table.Schema), out var indexed) && indexed == obj)
                {
                    table.ByKey.Remove(KeyOf(obj, table.Schema));
                }
            }
            foreach (var table in _tables.Values)
            {
                table.Objects.RemoveAll(removed.Contains);
                foreach (var property in table.Schema.Properties.Where(p => p.Kind != PropertyKind.Value && typeof(RealmObject).IsAssignableFrom(p.ElementType)))
                {
                    foreach (var obj in table.Objects)
                    {
                        var value = property.Get(obj);
                        if (property.Kind == PropertyKind.List)
                        {
                            (value as IRealmList)?.RemoveWhere(item => removed.Contains(item as RealmObject));
                        }
                        else if (value != null && removed.Contains((RealmObject)value))
                        {
                            property.Set(obj, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The stored state as JSON (the "classes" object of the file layout).
        /// </summary>
        public JObject ToJson()
        {
            lock (_lock)
            {
                var writer = new JTokenWriter();
                Serialize(writer);
                return (JObject)((JObject)writer.Token)["classes"];
            }
        }

        /// <summary>
        /// Objects of every class as ExpandoObjects holding their stored values (links as the
        /// linked object, lists as List&lt;object&gt;), by class name.
        /// </summary>
        public static Dictionary<string, List<object>> ReadDynamic(JObject classes)
        {
            var byId = new Dictionary<long, ExpandoObject>();
            var result = new Dictionary<string, List<object>>();
            foreach (var stored in classes.Properties())
            {
                result[stored.Name] = stored.Value["objects"].Select(data => (object)(byId[(long)data["$id"]] = new ExpandoObject())).ToList();
            }
            foreach (var stored in classes.Properties())
            {
                foreach (var data in stored.Value["objects"])
                {
                    IDictionary<string, object> obj = byId[(long)data["$id"]];
                    foreach (var descriptor in ((JObject)stored.Value["properties"]).Properties())
                    {
                        obj[descriptor.Name] = DynamicValue((string)descriptor.Value, data[descriptor.Name], byId);
                    }
                }
            }
            return result;
        }

        private static object DynamicValue(string descriptor, JToken token, Dictionary<long, ExpandoObject> byId)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            if (descriptor.StartsWith("list:"))
            {
                return token.Select(item => DynamicValue(descriptor.Substring(5), item, byId)).ToList();
            }
            if (descriptor.StartsWith("link:"))
            {
                return byId.TryGetValue((long)token, out var target) ? target : null;
            }
            return token.ToObject(StoredProperty.DescriptorType(descriptor));
        }

        /// <summary>
        /// A stored version below the configuration's runs the migration callback in a write
        /// transaction (a failure leaves the file as it was); a higher one refuses to open.
        /// </summary>
        private void Upgrade(RealmConfigurationBase config)
        {
            if (config.SchemaVersion == _version)
            {
                return;
            }
            lock (_lock)
            {
                if (config.SchemaVersion < _version)
                {
                    throw new InvalidOperationException($"{_path} has schema version {_version}, above the configuration's {config.SchemaVersion}.");
                }
                if (config.SchemaVersion == _version)
                {
                    return;
                }
                if (!File.Exists(_path))
                {
                    _version = config.SchemaVersion;
                    return;
                }
                var oldVersion = _version;
                Write(() =>
                {
                    var oldRealm = new Realm(null, ToJson());
                    _version = config.SchemaVersion;
                    (config as RealmConfiguration)?.MigrationCallback?.Invoke(new Migration(oldRealm, new Realm(this, null)), oldVersion);
                });
            }
        }

        private JObject Load()
        {
            if (!File.Exists(_path))
            {
                return new JObject();
            }
            using (var reader = new JsonTextReader(File.OpenText(_path)) { DateParseHandling = DateParseHandling.None })
            {
                var root = JObject.Load(reader);
                _version = (ulong)root["version"];
                return (JObject)root["classes"];
            }
        }

        private Table EnsureTable(Type type)
        {
            if (!_tables.TryGetValue(type, out var table))
            {
                table = new Table(ClassSchema.Of(type));
                _tables[type] = table;
                var loaded = new List<(RealmObject, JToken)>();
                TakeStored(table, loaded);
                loaded.ForEach(item => Fill(item.Item1, item.Item2));
                RebuildKeys(table);
            }
            return table;
        }

        /// <summary>
        /// Moves the class's stored objects into the table, reusing the instances known by id;
        /// their values are set afterwards (Fill), once every linked object exists.
        /// </summary>
        private void TakeStored(Table table, List<(RealmObject, JToken)> loaded)
        {
            if (_raw[table.Schema.Name] is JObject stored)
            {
                _raw.Remove(table.Schema.Name);
                foreach (var data in stored["objects"])
                {
                    var id = (long)data["$id"];
                    if (!_known.TryGetValue(id, out var obj))
                    {
                        obj = (RealmObject)Activator.CreateInstance(table.Schema.Type, true);
                    }
                    Attach(obj, id, table);
                    loaded.Add((obj, data));
                }
            }
        }

        private void Attach(RealmObject obj, long id, Table table)
        {
            obj.Store = this;
            obj.Id = id;
            _known[id] = obj;
            table.Objects.Add(obj);
        }

        /// <summary>
        /// Values are read by the model's current properties, and the file's "properties"
        /// descriptors are not consulted. A property missing from the stored object keeps its
        /// constructed value, and stored properties the model no longer has are dropped by the next
        /// commit. Realm would instead refuse to open a file whose schema differs without a
        /// migration to a higher SchemaVersion.
        /// </summary>
        private void Fill(RealmObject obj, JToken data)
        {
            foreach (var property in ClassSchema.Of(obj.GetType()).Properties)
            {
                var token = data[property.Name];
                if (token == null)
                {
                    continue;
                }
                if (property.Kind == PropertyKind.Value)
                {
                    property.Set(obj, token.Type == JTokenType.Null ? null : token.ToObject(property.Property.PropertyType));
                }
                else if (property.Kind == PropertyKind.Link)
                {
                    property.Set(obj, Resolve(property.ElementType, token));
                }
                else
                {
                    var list = RealmObject.NewList(property.ElementType, obj);
                    list.Reset(typeof(RealmObject).IsAssignableFrom(property.ElementType)
                        ? token.Select(item => Resolve(property.ElementType, item)).Where(item => item != null)
                        : token.Select(item => item.Type == JTokenType.Null ? null : item.ToObject(property.ElementType)));
                    property.Set(obj, list);
                }
            }
        }

        private RealmObject Resolve(Type type, JToken token)
        {
            if (token.Type == JTokenType.Null)
            {
                return null;
            }
            EnsureTable(type);
            return _known.TryGetValue((long)token, out var obj) && obj.Store == this ? obj : null;
        }

        private void SetList(StoredProperty property, RealmObject owner, object value, bool update)
        {
            var items = ((IEnumerable)value)?.Cast<object>().ToList() ?? new List<object>();
            if (typeof(RealmObject).IsAssignableFrom(property.ElementType))
            {
                items = items.Select(item => (object)Add((RealmObject)item, update)).ToList();
            }
            var list = value is IRealmList own && own.Owner == owner ? own : RealmObject.NewList(property.ElementType, owner);
            list.Reset(items);
            property.Set(owner, list);
        }

        /// <summary>
        /// Objects newly linked from managed ones join the store, keys are checked, then the whole
        /// store is written to a temporary file that replaces the old one.
        /// </summary>
        private void Commit()
        {
            // In this stub, unmanaged objects put into links of managed objects, and lists
            // replaced by plain ones, join the store only here, at commit. Until then they stay
            // unmanaged. Realm adds such objects the moment they are assigned inside the write.
            foreach (var table in _tables.Values.ToList())
            {
                for (var i = 0; i < table.Objects.Count; i++)
                {
                    var obj = table.Objects[i];
                    foreach (var property in table.Schema.Properties.Where(p => p.Kind != PropertyKind.Value))
                    {
                        var value = property.Get(obj);
                        if (property.Kind == PropertyKind.List && !(value is IRealmList own && own.Owner == obj))
                        {
                            SetList(property, obj, value, true);
                        }
                        else if (value is RealmObject link && link.Store != this)
                        {
                            property.Set(obj, Add(link, true));
                        }
                    }
                }
            }
            foreach (var table in _tables.Values)
            {
                RebuildKeys(table);
            }
            // The store is saved as JSON text in the layout described above, not in Realm's binary
            // file format, so this code cannot read a file written by Realm, nor Realm one written
            // here.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var temporary = _path + ".tmp";
            using (var writer = new JsonTextWriter(new StreamWriter(temporary, false, new UTF8Encoding(false))))
            {
                Serialize(writer);
            }
            File.Move(temporary, _path, true);
            ForgetDetached();
        }

        /// <summary>
        /// Puts the last committed state back into the same instances: objects added since are
        /// unmanaged again, removed ones come back, and every value is read again from the file.
        /// </summary>
        private void Rollback()
        {
            foreach (var table in _tables.Values)
            {
                table.Objects.ForEach(obj => obj.Store = null);
                table.Objects.Clear();
            }
            _raw = Load();
            var loaded = new List<(RealmObject, JToken)>();
            foreach (var table in _tables.Values.ToList())
            {
                TakeStored(table, loaded);
            }
            loaded.ForEach(item => Fill(item.Item1, item.Item2));
            foreach (var table in _tables.Values)
            {
                RebuildKeys(table);
            }
            ForgetDetached();
        }

        private void ForgetDetached()
        {
            foreach (var id in _known.Where(k => k.Value.Store != this).Select(k => k.Key).ToList())
            {
                _known.Remove(id);
            }
        }

        private static object KeyOf(RealmObject obj, ClassSchema schema) => schema.PrimaryKey.Get(obj) ?? _nullKey;

        /// <summary>
        /// Keys are reindexed from each object's current value because a managed object's primary
        /// key can be changed in this stub. Realm refuses that change once the object is managed.
        /// When two objects end up with equal keys, the commit fails here.
        /// </summary>
        private static void RebuildKeys(Table table)
        {
            if (table.Schema.PrimaryKey == null)
            {
                return;
            }
            table.ByKey.Clear();
            foreach (var obj in table.Objects)
            {
                if (!table.ByKey.TryAdd(KeyOf(obj, table.Schema), obj))
                {
                    throw new InvalidOperationException($"Two {table.Schema.Name} objects have the primary key '{table.Schema.PrimaryKey.Get(obj)}'.");
                }
            }
        }

        /// <summary>
        /// Values are taken from the objects' properties as they stand. Setting a value property on
        /// a managed object is never checked in this stub, so a value set outside any Write is
        /// saved by the next commit instead of being refused as Realm refuses it.
        /// </summary>
        private void Serialize(JsonWriter writer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("version");
            writer.WriteValue(_version);
            writer.WritePropertyName("classes");
            writer.WriteStartObject();
            foreach (var table in _tables.Values)
            {
                writer.WritePropertyName(table.Schema.Name);
                writer.WriteStartObject();
                writer.WritePropertyName("properties");
                writer.WriteStartObject();
                foreach (var property in table.Schema.Properties)
                {
                    writer.WritePropertyName(property.Name);
                    writer.WriteValue(property.Descriptor);
                }
                writer.WriteEndObject();
                writer.WritePropertyName("objects");
                writer.WriteStartArray();
                foreach (var obj in table.Objects)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("$id");
                    writer.WriteValue(obj.Id);
                    foreach (var property in table.Schema.Properties)
                    {
                        writer.WritePropertyName(property.Name);
                        var value = property.Get(obj);
                        if (property.Kind == PropertyKind.List)
                        {
                            writer.WriteStartArray();
                            foreach (var item in ((IEnumerable)value)?.Cast<object>() ?? Enumerable.Empty<object>())
                            {
                                WriteItem(writer, item);
                            }
                            writer.WriteEndArray();
                        }
                        else
                        {
                            WriteItem(writer, value);
                        }
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            foreach (var stored in _raw.Properties())
            {
                stored.WriteTo(writer);
            }
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        private void WriteItem(JsonWriter writer, object value)
        {
            if (value is RealmObject link)
            {
                writer.WriteValue(link.Store == this ? link.Id : (long?)null);
            }
            else
            {
                writer.WriteValue(value is Enum ? Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())) : value);
            }
        }

        private sealed class Table
        {
            public Table(ClassSchema schema)
            {
                Schema = schema;
            }

            public ClassSchema Schema { get; }

            public List<RealmObject> Objects { get; } = new List<RealmObject>();

            public Dictionary<object, RealmObject> ByKey { get; } = new Dictionary<object, RealmObject>();
        }
    }
}
