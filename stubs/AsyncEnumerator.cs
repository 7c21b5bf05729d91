// Stand-in for the AsyncEnumerator package (namespace Dasync.Collections), which NuGet does not serve here.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dasync.Collections
{
    public static class AsyncEnumerableExtensions
    {
        public static async Task ForEachAsync<T>(this IAsyncEnumerable<T> items, Action<T> action)
        {
            await foreach (T item in items)
                action(item);
        }
    }
}
