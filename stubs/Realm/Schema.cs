// Stand-in for Realm (Realms): which properties of a model class are stored, and how.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Realms
{
    internal enum PropertyKind
    {
        Value,
        Link,
        List
    }

    internal sealed class StoredProperty
    {
        private static readonly Type[] _valueTypes =
        {
            typeof(string), typeof(bool), typeof(byte), typeof(short), typeof(int), typeof(long),
            typeof(float), typeof(double), typeof(decimal), typeof(DateTimeOffset), typeof(byte[])
        };

        public StoredProperty(PropertyInfo property, FieldInfo backingField)
        {
            Property = property;
            BackingField = backingField;
            var type = property.PropertyType;
            if (typeof(RealmObject).IsAssignableFrom(type))
            {
                Kind = PropertyKind.Link;
                ElementType = type;
                Descriptor = "link:" + type.Name;
            }
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IList<>))
            {
                Kind = PropertyKind.List;
                ElementType = type.GetGenericArguments()[0];
                Descriptor = "list:" + (typeof(RealmObject).IsAssignableFrom(ElementType) ? "link:" + ElementType.Name : ValueDescriptor(ElementType));
            }
            else
            {
                Kind = PropertyKind.Value;
                Descriptor = ValueDescriptor(type);
            }
        }

        public PropertyInfo Property { get; }

        public FieldInfo BackingField { get; }

        public string Name => Property.Name;

        public PropertyKind Kind { get; }

        /// <summary>
        /// The linked class, or the type of a list's items.
        /// </summary>
        public Type ElementType { get; }

        /// <summary>
        /// The stored type as written in the file: "System.Int64?", "link:Class", "list:System.String"...
        /// </summary>
        public string Descriptor { get; }

        public object Get(object obj) => Property.GetValue(obj);

        /// <summary>
        /// Get-only properties (the lists) are written through their backing field.
        /// </summary>
        public void Set(object obj, object value)
        {
            if (Property.SetMethod != null)
            {
                Property.SetValue(obj, value);
            }
            else
            {
                BackingField.SetValue(obj, value);
            }
        }

        /// <summary>
        /// Enums are stored as their underlying number.
        /// </summary>
        private static string ValueDescriptor(Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type);
            var baseType = underlying ?? type;
            // Enum properties are accepted here and stored as their underlying number, whereas
            // Realm itself has no enum property type and does not accept them on a stored model.
            if (baseType.IsEnum)
            {
                baseType = Enum.GetUnderlyingType(baseType);
            }
            if (!_valueTypes.Contains(baseType))
            {
                throw new NotSupportedException($"Properties of type {type} can't be stored.");
            }
            return baseType.FullName + (underlying != null ? "?" : string.Empty);
        }

        public static Type DescriptorType(string descriptor)
        {
            var type = Type.GetType(descriptor.TrimEnd('?'), true);
            return descriptor.EndsWith("?") ? typeof(Nullable<>).MakeGenericType(type) : type;
        }
    }

    internal sealed class ClassSchema
    {
        private static readonly ConcurrentDictionary<Type, ClassSchema> _schemas = new ConcurrentDictionary<Type, ClassSchema>();

        /// <summary>
        /// Stored: public auto-properties (those with a compiler backing field) not marked [Ignored];
        /// properties with a body are computed and not stored.
        /// </summary>
        private ClassSchema(Type type)
        {
            Type = type;
            Name = type.Name;
            foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                var field = property.DeclaringType.GetField($"<{property.Name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                if (field == null || property.GetIndexParameters().Length > 0 || property.IsDefined(typeof(IgnoredAttribute), true))
                {
                    continue;
                }
                var stored = new StoredProperty(property, field);
                Properties.Add(stored);
                // Here any stored type may serve as the key, and a later [PrimaryKey] property
                // silently replaces an earlier one. Realm accepts only some key types, such as
                // string and the integer types, and only one primary key per class.
                if (property.IsDefined(typeof(PrimaryKeyAttribute), true))
                {
                    PrimaryKey = stored;
                }
            }
        }

        public Type Type { get; }

        public string Name { get; }

        public List<StoredProperty> Properties { get; } = new List<StoredProperty>();

        public StoredProperty PrimaryKey { get; }

        public static ClassSchema Of(Type type) => _schemas.GetOrAdd(type, t => new ClassSchema(t));
    }
}
