/*
 * Model types for the serializer tests. Item covers primitive, decimal, date, enum, byte-array,
 * nullable and self-referencing fields, plus one excluded field. Holder groups items and
 * collections, Category has value equality, and RecordingMapper captures the import callbacks so
 * tests can assert on them.
 */
using System;
using System.Collections.Generic;
using FinancesAppCommon.Serializer;

namespace FinancesAppCommon.Tests
{
    public enum Color
    {
        Red,
        Green,
        Blue
    }

    public class Entity
    {
        public string Name { get; set; }
    }

    public class Item : Entity
    {
        public int Count { get; set; }
        public decimal Price { get; set; }
        public DateTime Date { get; set; }
        public Color Color { get; set; }
        public byte[] Data { get; set; }
        public int? Quantity { get; set; }
        public DateTime? Due { get; set; }
        public Color? Shade { get; set; }
        public Item Partner { get; set; }
        /// <summary>
        /// The attribute targets the auto-property's backing field, which is what the serializer
        /// reads, so Cache is expected to come back null.
        /// </summary>
        [field: NonSerialized]
        public string Cache { get; set; }
    }

    public class Category
    {
        public string Name { get; set; }

        /// <summary>
        /// Names that differ only in case compare equal; a test uses this to show that the
        /// serializer keeps separate instances even when Equals says they match.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is Category && string.Equals(((Category)obj).Name, Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Upper-casing keeps the hash consistent with the case-insensitive Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return Name.ToUpperInvariant().GetHashCode();
        }
    }

    public class Holder
    {
        public Item First { get; set; }
        public List<Item> Items { get; set; }
        public Item[] ItemArray { get; set; }
        public int[] Numbers { get; set; }
        public List<string> Words { get; set; }
        public List<Color> Colors { get; set; }
    }

    public class RecordingMapper : IImportMapper
    {
        public string Version;
        public List<object> Deserialized = new List<object>();
        public List<Tuple<string, object, object>> NotFound = new List<Tuple<string, object, object>>();

        public void SetImportFileVersion(string version)
        {
            Version = version;
        }

        public void PrimitiveFieldNotFound(string oldFieldName, object oldValue, object parentObject)
        {
            NotFound.Add(Tuple.Create(oldFieldName, oldValue, parentObject));
        }

        public void ObjectDeserialized(object objectInstance)
        {
            Deserialized.Add(objectInstance);
        }
    }
}
