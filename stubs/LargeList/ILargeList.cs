// Stand-in for the LargeList library (not served by any registry): only the interface that CommonLib derives from.
using System.Collections.Generic;

namespace LargeList
{
    public interface ILargeList<T> : IEnumerable<T>
    {
    }
}
