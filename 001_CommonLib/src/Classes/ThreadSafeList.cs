/*
 * Wraps a List<T> so that every read and write takes a lock on that inner list, giving one list
 * that many threads can share. Enumeration and, by default, ForEach and ForAll work on a copy
 * taken under the lock, so callers loop without holding it and later changes do not reach the
 * loop. TryTake and TryTakeOneCopyRest remove an item and read what remains inside a single lock,
 * so no other thread can act between those steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using System.Runtime.Serialization;

using System.Collections.Concurrent;


namespace CommonLib.Classes
{
    public class ThreadSafeList<T> : IList<T>, IEnumerable<T>, Interfaces.IThreadSafeList<T>
    {
        /// <summary>
        /// The inner list is the only state and also serves as the lock object, so all locked
        /// members serialise against each other.
        /// </summary>
        [DataMember]
        protected readonly List<T> items = new List<T>();

        /// <summary>
        /// A null argument leaves the list empty, because AddRange returns early on null.
        /// </summary>
        public ThreadSafeList(IEnumerable<T> items = null)
        {
            AddRange(items);
        }

        public long LongCount
        {
            get
            {
                lock (items)
                    return items.LongCount();
            }
        }

        public int Count
        {
            get
            {
                lock (items)
                    return items.Count;
            }
        }

        public bool IsReadOnly => false;

        public int Capacity { get => items.Capacity; set => items.Capacity = value; }

        int ICollection<T>.Count
        {
            get
            {
                lock (items)
                    return items.Count;
            }
        }

        public T this[long index]
        {
            get
            {
                lock (items)
                    return items[(int)index];
            }
            set
            {
                lock (items)
                    items[(int)index] = value;
            }
        }

        public T this[int index]
        {
            get
            {
                lock (items)
                    return items[index];
            }
            set
            {
                lock (items)
                    items[index] = value;
            }
        }

        public virtual void Add(T item)
        {
            lock (items)
                items.Add(item);
        }

        public void Clear()
        {
            lock (items)
                items.Clear();
        }

        public bool Contains(T item)
        {
            lock (items)
                return items.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            lock (items)
                items.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Enumerates a snapshot from Clone, so the lock is released before the caller's loop
        /// starts and items added or removed during the loop are not seen.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return Clone().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public int IndexOf(T item)
        {
            lock (items)
                return items.IndexOf(item);
        }

        public void Insert(int index, T item)
        {
            lock (items)
                items.Insert(index, item);
        }

        public virtual bool Remove(T item)
        {
            lock (items)
                return items.Remove(item);
        }

        public virtual void RemoveAt(int index)
        {
            lock (items)
                items.RemoveAt(index);
        }

        public virtual void RemoveRange(int index, int count)
        {
            lock (items)
                items.RemoveRange(index, count);
        }

        public Task AddAsync(T item)
        {
            // Queues TryAdd on the thread pool and returns at once, so Count may not include the
            // item until the returned task has completed.
            return Task.Run(() => TryAdd(item));
        }

        public void AddRange(IEnumerable<T> collection, bool asParallel = true)
        {
            if (collection == null)
                return;

            // The whole range goes in under one lock, so other threads see either none or all of
            // the new items.
            lock (items)
                items.AddRange(collection);
        }

        public List<T> Clone(bool asParallel = true)
        {
            // The copy is shallow: reference-type items are shared with the list, and only the
            // list itself is new.
            lock (items)
                return new List<T>(items);
        }

        public void ForAll(Action<T> action, bool performActionOnClones = true, bool asParallel = true, bool inParallel = false)
        {
            if (action == null)
                throw new ArgumentNullException("action");

            // Wraps the action so that an ArgumentNullException it throws for one item is
            // swallowed and the loop moves on to the next item; any other exception ends the loop
            // and propagates.
            Action<T> tmpAction = new Action<T>((obj) =>
            {
                try
                {
                    action.Invoke(obj);
                }
                catch (ArgumentNullException)
                {
                }
            });

            // By default the action runs on a snapshot with no lock held, so it may call back into
            // this list; with false the lock is held for the whole loop, and List<T>.ForEach
            // throws InvalidOperationException if the action changes the list.
            if (performActionOnClones)
            {
                Clone(asParallel).ForEach(tmpAction);
            }
            else
            {
                lock (items)
                    items.ForEach(tmpAction);
            }
        }

        public int LastIndexOf(T item)
        {
            lock (items)
                return items.LastIndexOf(item);
        }

        /// <summary>
        /// Same steps as ForAll: a null action throws, an ArgumentNullException from the action is
        /// swallowed per item, and the snapshot flag chooses between looping on a copy and looping
        /// under the lock.
        /// </summary>
        public void ForEach
            (Action<T> action, bool performActionOnClones = true, bool asParallel = true, bool inParallel = false)
        {
            if (action == null)
                throw new ArgumentNullException("action");

            Action<T> tmpAction = new Action<T>((obj) =>
            {
                try
                {
                    action.Invoke(obj);
                }
                catch (ArgumentNullException)
                {
                }
            });

            if (performActionOnClones)
            {
                Clone(asParallel).ForEach(tmpAction);
            }
            else
            {
                lock (items)
                    items.ForEach(tmpAction);
            }
        }

        /// <summary>
        /// Catches:
        ///     ArgumentNullException,
        ///     ArgumentOutOfRangeException,
        ///     ArgumentException,
        ///     ObjectDisposedException,
        ///     NullReferenceException,
        /// Returns:
        ///     true if the item was successfully added and false with exceptions
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool TryAdd(T item)
        {
            try
            {
                lock (items)
                {
                    items.Add(item);
                    return true;
                }
            }
            catch (NullReferenceException) { }
            catch (ObjectDisposedException) { }
            catch (ArgumentNullException) { }
            catch (ArgumentOutOfRangeException) { }
            catch (ArgumentException) { }
            // Reached only when one of the caught exceptions was thrown; any other exception
            // propagates to the caller.
            return false;
        }

        public bool TryTake(out T item)
        {
            lock (items)
            {
                int count = items.Count;
                if (count >= 1)
                {
                    // The item is chosen at random, so items come out in no fixed order; with 3
                    // items Next(3) yields 0, 1 or 2.
                    int randIndex = new Random().Next(count);
                    item = items[randIndex];
                    items.RemoveAt(randIndex);
                    return true;
                }
            }
            // Reached only when the list was empty; item is set to the default of T.
            item = default;
            return false;
        }

        public bool TryTakeOneCopyRest(out T item, out List<T> rest)
        {
            lock (items)
            {
                if (items.Count >= 1)
                {
                    item = items[0];
                    items.RemoveAt(0);
                    // The rest is copied under the same lock as the removal, so it holds exactly
                    // the items left after the first one was taken; for [a, b, c] this gives item
                    // a and rest [b, c].
                    rest = new List<T>(items);
                    return true;
                }
            }
            item = default;
            // On an empty list rest is null rather than an empty list, so callers must check the
            // return value before using it.
            rest = null;
            return false;
        }

        int IList<T>.IndexOf(T item)
        {
            lock (items)
                return items.IndexOf(item);
        }

        public void Insert(long index, T item)
        {
            lock (items)
                items.Insert((int)index, item);
        }

        public void RemoveAt(long index)
        {
            lock (items)
                items.RemoveAt((int)index);
        }
    }
}
