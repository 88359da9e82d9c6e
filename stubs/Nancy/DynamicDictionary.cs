// Stand-in for Nancy 1.x, which no registry here serves: the dynamic dictionary of route captures,
// query and form fields, and the values a route stores for its view or JSON reply.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Web;

namespace Nancy
{
    /// <summary>
    /// Keys ignore case. A member read gives a DynamicDictionaryValue; a value set is stored
    /// unwrapped, so ServiceStack's JSON and the view templates see plain values.
    /// </summary>
    public class DynamicDictionary : DynamicObject, IDictionary<string, object>
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The fields of a query string or an urlencoded form body.</summary>
        public static DynamicDictionary Parse(string fields)
        {
            var collection = HttpUtility.ParseQueryString(fields);
            var dictionary = new DynamicDictionary();
            foreach (string key in collection)
                if (key != null)
                    dictionary[key] = collection[key];
            return dictionary;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = new DynamicDictionaryValue(this[binder.Name]);
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            this[binder.Name] = value;
            return true;
        }

        public override IEnumerable<string> GetDynamicMemberNames() => values.Keys;

        public object this[string key]
        {
            get => values.GetValueOrDefault(key);
            set => values[key] = value is DynamicDictionaryValue v ? v.Value : value;
        }

        public ICollection<string> Keys => values.Keys;
        public ICollection<object> Values => values.Values;
        public int Count => values.Count;
        public bool IsReadOnly => false;
        public void Add(string key, object value) => this[key] = value;
        public void Add(KeyValuePair<string, object> item) => this[item.Key] = item.Value;
        public void Clear() => values.Clear();
        public bool Contains(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)values).Contains(item);
        public bool ContainsKey(string key) => values.ContainsKey(key);
        public void CopyTo(KeyValuePair<string, object>[] array, int index) => ((ICollection<KeyValuePair<string, object>>)values).CopyTo(array, index);
        public bool Remove(string key) => values.Remove(key);
        public bool Remove(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)values).Remove(item);
        public bool TryGetValue(string key, out object value) => values.TryGetValue(key, out value);
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => values.GetEnumerator();
    }

    /// <summary>One value of a DynamicDictionary, possibly missing (then it equals null).</summary>
    public class DynamicDictionaryValue
    {
        public DynamicDictionaryValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public bool HasValue => Value != null;

        public static implicit operator string(DynamicDictionaryValue value) => value.Value?.ToString();

        public static implicit operator int(DynamicDictionaryValue value) => Convert.ToInt32(value.Value);

        public static bool operator ==(DynamicDictionaryValue value, object other) =>
            Equals(value?.Value, other is DynamicDictionaryValue v ? v.Value : other);

        public static bool operator !=(DynamicDictionaryValue value, object other) => !(value == other);

        public override bool Equals(object obj) => this == obj;

        public override int GetHashCode() => Value?.GetHashCode() ?? 0;

        public override string ToString() => Value?.ToString();
    }
}
