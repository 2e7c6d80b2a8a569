/*
 * Sound feedback kinds, from None through Below, Ok, Above and Dropped to the connection events;
 * XML writes each one as its number, "0" to "7".
 */
using System.Xml.Serialization;

namespace CommonLib.Classes
{
    public enum FeedbackSoundType
    {
        [XmlEnum("0")]
        None = 0,

        [XmlEnum("1")]
        Below,

        [XmlEnum("2")]
        Ok,

        [XmlEnum("3")]
        Above,

        [XmlEnum("4")]
        Dropped,

        [XmlEnum("5")]
        Connect,

        [XmlEnum("6")]
        Noconnect,

        [XmlEnum("7")]
        Disconnect
    }
}
