/*
 * Contract for a list that also implements ILargeList. It adds int and long indexing and counts,
 * plain, async and try-style adds, and removal by item, index or range. It can clone itself to a
 * List and offers ForAll and ForEach with flags for acting on clones and running in parallel.
 * TryTakeOneCopyRest returns a bool and hands out one item and a List of the rest through out
 * parameters.
 */
using LargeList;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CommonLib.Interfaces
{
    /// <summary>
    /// to enable thread safety
    /// </summary>
    public interface IThreadSafeList<T> : ILargeList<T>
    {
        T this[int index] { get; set; }

        /// <summary>
        /// The long indexer goes with LongCount and the long Insert and RemoveAt overloads, so
        /// positions beyond int range can be addressed.
        /// </summary>
        T this[long index] { get; set; }

        int Capacity { get; set; }

        int Count { get; }

        bool IsReadOnly { get; }

        long LongCount { get; }

        void Add(T item);

        Task AddAsync(T item);

        void AddRange(IEnumerable<T> collection, bool asParallel = true);

        void Clear();

        List<T> Clone(bool asParallel = true);

        bool Contains(T item);

        void CopyTo(T[] array, int arrayIndex);

        void ForAll(Action<T> action, bool performActionOnClones = true, bool asParallel = true, bool inParallel = false);

        void ForEach(Action<T> action, bool performActionOnClones = true, bool asParallel = true, bool inParallel = false);


        IEnumerator<T> GetEnumerator();

        void Insert(int index, T item);

        void Insert(long index, T item);

        bool Remove(T item);

        void RemoveAt(int index);

        void RemoveAt(long index);

        void RemoveRange(int index, int count);

        bool TryAdd(T item);

        bool TryTake(out T item);

        bool TryTakeOneCopyRest(out T item, out List<T> rest);

        int LastIndexOf(T item);
    }
}
