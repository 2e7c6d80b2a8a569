/*
 * Extends the shared file-list store with cleanup, tail trimming, parallel recalculation and
 * presence checks over InsoleDataDictionary. FLC is a static instance created when the class is
 * first used. RecalculateAsync runs one task per dictionary entry, waits for all of them, then
 * finalizes statistics entry by entry. The presence checks scan every entry's Count.
 */
namespace loadpad.Helpers
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using CommonLib.Classes;
    using CommonLib.Interfaces;
    using loadpad.Interfaces;

    public class FileListClass : LibFileListClass
    {
        public static FileListClass FLC = new FileListClass();

        internal IMainPage Parent;

        public bool IsEmpty => TotalCount == 0;

        public override void CleanAll()
        {
            base.CleanAll();
            AccValues?.Clear();
            AccValues = null;
            // A fresh empty list replaces the old one, so code that writes acceleration values
            // after a cleanup does not find null.
            AccValues = new ThreadSafeList<AccelerationValue>(null);
        }
        public override void CleanValues()
        {
            // With no dictionary there is nothing to reset, and the base reset is skipped too.
            if (InsoleDataDictionary==null)
            { return; }
            base.CleanValues();
            foreach (var item in InsoleDataDictionary.Values)
            {
                item.Init();
            }
        }

        /// <summary>
        /// Removes last data files
        /// </summary>
        /// <param name="name">Data name</param>
        /// <param name="count">Count of removed values</param>
        internal void RemoveTailSeveral(string name, int count)
        {
            var dataList = GetDataList(name);
            // A count of zero or less removes nothing. The caller must keep count within the list
            // length.
            for (int i = 1; i <= count; i++)
            {
                dataList.RemoveAt(dataList.Count - 1);
            }
        }


        /// <summary>
        /// Despite its name, this method blocks until every per-entry recalculation finishes.
        /// </summary>
        public void RecalculateAsync()
        {
            var tasks_count = InsoleDataDictionary.Count;
            var taskTokens = new CancellationTokenSource[tasks_count];
            var tasks = new Task[tasks_count];
            int i = 0;

            foreach (var val in InsoleDataDictionary)
            {
                // j is copied per iteration so each lambda keeps its own index rather than the
                // shared i.
                int j = i;
                taskTokens[j] = new CancellationTokenSource();
                tasks[j] = Task.Run(() =>
                {
                    val.Value.Recalculate(taskTokens[j].Token);
                }, taskTokens[j].Token);
                i++;
            }

            // WaitAll rethrows task failures as an AggregateException, and in that case no
            // statistics are finalized.
            Task.WaitAll(tasks);

            i = 0;
            // This pairs entries with tasks by position. That works only while the dictionary is
            // unchanged between the two loops.
            foreach (var val in InsoleDataDictionary)
            {
                if (tasks[i].Status != TaskStatus.Canceled)
                {
                    val.Value.FinalizeStatistic();
                }
                i++;
            }
        }


        internal bool IsAnyDataPresent()
        {
            // An empty dictionary returns false.
            foreach (var item in InsoleDataDictionary.Values)
            {
                if (item.Count > 0)
                {
                    return true;
                }
            }

            return false;
        }

        internal bool IsAllDataPresent()
        {
            // An empty dictionary returns true.
            foreach (var item in InsoleDataDictionary.Values)
            {
                if (item.Count == 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True when the index is below the count of at least one entry. A negative index passes
        /// whenever the dictionary has any entry.
        /// </summary>
        public bool InRange(int index)
        {
            foreach (var item in InsoleDataDictionary.Values)
            {
                if (index < item.Count)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
