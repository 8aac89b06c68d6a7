// Stand-in for the Kernys.Bson package (BSONValue, BSONObject, SimpleBSON): documents of named values,
// written to and read from real BSON bytes through the Newtonsoft.Json.Bson package.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;

namespace Kernys.Bson
{
    // One value: a double, int, long, string or nested document.
    public class BSONValue
    {
        internal readonly object value;

        protected BSONValue() { value = this; }
        internal BSONValue(object v) { value = v; }

        public static implicit operator BSONValue(double v) { return new BSONValue(v); }
        public static implicit operator BSONValue(int v) { return new BSONValue(v); }
        public static implicit operator BSONValue(string v) { return new BSONValue(v); }

        // Numbers convert into each other (a document read back holds its 32-bit ints as such).
        public static explicit operator double(BSONValue v) { return Convert.ToDouble(v.Number()); }
        public static explicit operator int(BSONValue v) { return Convert.ToInt32(v.Number()); }

        public static explicit operator string(BSONValue v)
        {
            if (v.value == null || v.value is string)
                return (string)v.value;
            throw new InvalidCastException("BSON value is not a string: " + v.value.GetType().Name);
        }

        object Number()
        {
            if (value is double || value is int || value is long)
                return value;
            throw new InvalidCastException("BSON value is not a number: " + (value == null ? "null" : value.GetType().Name));
        }
    }

    public class BSONObject : BSONValue, IEnumerable<KeyValuePair<string, BSONValue>>
    {
        readonly Dictionary<string, BSONValue> _map = new Dictionary<string, BSONValue>();
        internal readonly List<string> order = new List<string>();

        public BSONValue this[string key]
        {
            get { return _map[key]; }
            set
            {
                if (!_map.ContainsKey(key))
                    order.Add(key);
                _map[key] = value ?? new BSONValue(null);
            }
        }

        public void Add(string key, BSONValue value)
        {
            if (_map.ContainsKey(key))
                throw new ArgumentException("An element with the same key already exists: " + key);
            this[key] = value;
        }

        public bool ContainsKey(string key) { return _map.ContainsKey(key); }

        public IEnumerator<KeyValuePair<string, BSONValue>> GetEnumerator()
        {
            foreach (string k in order)
                yield return new KeyValuePair<string, BSONValue>(k, _map[k]);
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public static class SimpleBSON
    {
        public static byte[] Dump(BSONObject obj)
        {
            using (var ms = new MemoryStream())
            {
                using (var w = new BsonDataWriter(ms))
                    Write(w, obj);
                return ms.ToArray();
            }
        }

        public static BSONObject Load(byte[] buf)
        {
            using (var r = new BsonDataReader(new MemoryStream(buf)))
            {
                if (!r.Read() || r.TokenType != JsonToken.StartObject)
                    throw new InvalidDataException("Not a BSON document.");
                return ReadObject(r);
            }
        }

        static void Write(JsonWriter w, BSONObject obj)
        {
            w.WriteStartObject();
            foreach (var p in obj)
            {
                w.WritePropertyName(p.Key);
                object v = p.Value.value;
                if (v is BSONObject)
                    Write(w, (BSONObject)v);
                else if (v is int)
                    w.WriteValue((int)v);
                else if (v is long)
                    w.WriteValue((long)v);
                else if (v is double)
                    w.WriteValue((double)v);
                else if (v is string)
                    w.WriteValue((string)v);
                else
                    w.WriteNull();
            }
            w.WriteEndObject();
        }

        static BSONObject ReadObject(JsonReader r)
        {
            var obj = new BSONObject();
            while (r.Read() && r.TokenType == JsonToken.PropertyName)
            {
                string key = (string)r.Value;
                r.Read();
                switch (r.TokenType)
                {
                    case JsonToken.StartObject: obj[key] = ReadObject(r); break;
                    case JsonToken.Integer:
                        long l = Convert.ToInt64(r.Value);
                        obj[key] = l >= int.MinValue && l <= int.MaxValue ? new BSONValue((int)l) : new BSONValue(l);
                        break;
                    case JsonToken.Float: obj[key] = Convert.ToDouble(r.Value); break;
                    case JsonToken.String: obj[key] = (string)r.Value; break;
                    case JsonToken.Null: obj[key] = new BSONValue(null); break;
                    // Booleans, arrays, binary data and dates throw here, though the package reads
                    // them as values.
                    default: throw new InvalidDataException("BSON element of a kind the stand-in does not keep: " + r.TokenType);
                }
            }
            return obj;
        }
    }
}
