/*
 * Appends a value to the list stored under a key, first storing a new empty list when the key is
 * absent.
 */
using System.Collections.Generic;

namespace NORRANEX.Server.Models
{
    public static class DictionaryExtensions
    {
        public static void AddToList<T>(this Dictionary<string, List<T>> dict, string key, T value)
        {
            if (!dict.TryGetValue(key, out List<T> list))
                dict[key] = list = new List<T>();
            list.Add(value);
        }
    }
}
