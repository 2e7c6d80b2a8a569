using CommonLib.Classes;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace CommonLib.Interfaces
{
    /// <summary>
    /// The idea of using an interface is to make class able to use in other projects 
    /// (freeing it from overriding all code that we use now or gain from other projects)
    /// </summary>
    public interface IFileListClass
    {
        /// <summary>
        /// header
        /// </summary>
        IPdoHeader Header { get; set; }

        /// <summary>
        /// settings
        /// </summary>
        IGlobalSettings Settings { get; set; }

        /// <summary>
        /// Overall values across all device lists, read-only because they are gathered from the
        /// lists.
        /// </summary>
        float MaxForce { get; }

        float MinTime { get; }

        float MaxTime { get; }

        /// <summary>
        /// Device lists keyed by name; concurrent so measurement threads and the UI can access it
        /// together.
        /// </summary>
        ConcurrentDictionary<string, IDataList> InsoleDataDictionary { get; set; }

        /// <summary>
        /// recalculation method
        /// </summary>
        Task<bool> Recalculate();

        /// <summary>
        /// Acceleration samples kept apart from force samples.
        /// </summary>
        ThreadSafeList<AccelerationValue> AccValues { get; set; }

        /// <summary>
        /// Call before Recalculate to avoid computing statistics on unusable data.
        /// </summary>
        bool CanCalculateStatistic();

        /// <summary>
        /// Looks up a device list by the same key used in InsoleDataDictionary.
        /// </summary>
        IDataList GetDataList(string name);

        /// <summary>
        /// CleanAll and CleanValues are separate clear operations; CleanAll is the wider-named of
        /// the two.
        /// </summary>
        void CleanAll();

        void CleanValues();

        /// <summary>
        /// Creates a device list for the given description.
        /// </summary>
        void AddDataList(IBaseDescription description);

        /// <summary>
        /// Binds the header and settings the lists read their limits and units from.
        /// </summary>
        void Init(IPdoHeader header, IGlobalSettings settings);
        /// <summary>
        /// trim collection from tail, depending of header.MeasurementTime variable
        /// </summary>
        void TrimBadData();
    }
}
