/*
 * Chooses sound or vibration as the feedback, serialized to XML as "0" or "1".
 */
using System.Xml.Serialization;

namespace CommonLib.Classes
{
    public enum FeedbackType
    {
        [XmlEnum("0")]
        Sound = 0,

        [XmlEnum("1")]
        Vibrate = 1
    }
}
