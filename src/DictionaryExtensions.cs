/*
 * Lets a Dictionary call an action with each entry's key and value, in the dictionary's
 * enumeration order.
 */
using System;
using System.Collections.Generic;

namespace SpermAnalyzerApp
{
    public static class DictionaryExtensions
    {
        public static void ForEach<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, Action<TKey, TValue> action)
        {
            foreach (var pair in dictionary)
                action(pair.Key, pair.Value);
        }
    }
}
