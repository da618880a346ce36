/*
 * Adds a typed lookup to string-keyed object dictionaries by casting the stored value.
 */
using System;
using System.Collections.Generic;

namespace CommandLineParser
{
    public static class DictionaryExtentions
    {
        public static T get<T>(this Dictionary<String, object> instance, String name)
        {
            return (T)instance[name];
        }
    }
}
