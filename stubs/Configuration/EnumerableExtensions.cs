// Stand-in for the Em2s collection helpers that skip null items.
using System;
using System.Collections.Generic;
using System.Linq;

namespace FendaVia.Em2s
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<T> SelectNonNull<T>(this IEnumerable<T> source)
        {
            return source.Where(item => item != null);
        }

        public static IEnumerable<TResult> SelectNonNull<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult> selector)
        {
            return source.Select(selector).Where(item => item != null);
        }
    }
}
