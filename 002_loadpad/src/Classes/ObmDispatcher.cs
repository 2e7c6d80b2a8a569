using loadpad.Helpers;

namespace loadpad.Classes
{
    /// <summary>
    /// What an on-board-memory session last asked one device, so its answers can be told apart.
    /// </summary>
    public class ObmDispatcher
    {
        public RequestType State { get; set; }

        public bool StopSent { get; set; }
    }
}
