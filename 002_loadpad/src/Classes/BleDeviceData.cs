//
// Using Directives
//

namespace loadpad.Classes
{
    public class BleDeviceData
    {
        public string Name { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// Signal strength is not set by the constructor and stays 0 until assigned.
        /// </summary>
        public int Rssi { get; set; }

        public BleDeviceData(string name, string address)
        {
            this.Name = name;
            this.Address = address;
        }

    }
}
