/*
 * Joins an array with any number of further arrays into one new array, in argument order.
 */
using System;
using System.Collections.Generic;

namespace BRIVERIA.Galteno.Extensions
{
    public static class ArrayExtension
    {
        public static T[] Concat<T>(this T[] head, params T[][] arrays)
        {
            var currentLength = head.Length;
            foreach (var a in arrays) currentLength += a.Length;
            // One allocation of the summed length; e.g. lengths 2, 3 and 1 give 6, filled at
            // offsets 0, 2 and 5.
            var result = new T[currentLength];
            head.CopyTo(result, 0);
            var lastLength = head.Length;
            foreach (var a in arrays)
            {
                a.CopyTo(result, lastLength);
                lastLength += a.Length;
            }
            return result;
        }
    }
}
