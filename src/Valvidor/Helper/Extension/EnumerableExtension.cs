/*
 * Adds a ForEach extension that runs an action on every element of a sequence, in enumeration
 * order, and calls it zero times on an empty one.
 */
namespace Valvidor.Helper.Extension
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Extensions around sequences.
    /// </summary>
    public static class EnumerableExtension
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
            {
                action(item);
            }
        }
    }
}
