using CommonLib.Interfaces;

namespace CommonLib.Classes
{
    /// <summary>
    /// One sensor zone of a device; its area always exists.
    /// </summary>
    public class Zone : IZone
    {
        public string Name { get; set; }

        public virtual string ColorName { get; set; }

        public bool IsToggled { get; set; }

        public Area Area { get; set; } = new Area();
    }
}
