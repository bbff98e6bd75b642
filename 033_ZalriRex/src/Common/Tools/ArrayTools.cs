using System;

namespace Common.Tools
{
    /// <summary>
    /// Array helpers for building the key and value lists of dispatcher publications.
    /// </summary>
    public static class ArrayTools
    {
        /// <summary>
        /// A new array with the items of first followed by those of second; a null array counts as
        /// empty.
        /// </summary>
        public static T[] AddArrayToArray<T>(T[] first, T[] second)
        {
            if (first == null)
                first = new T[0];
            if (second == null)
                second = new T[0];
            T[] result = new T[first.Length + second.Length];
            Array.Copy(first, result, first.Length);
            Array.Copy(second, 0, result, first.Length, second.Length);
            return result;
        }
    }
}
