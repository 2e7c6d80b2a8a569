/*
 * Left or right side, XML "0" or "1"; None has no XmlEnum, so XmlSerializer writes it by name.
 */
using System.Xml.Serialization;

namespace CommonLib.Classes
{
    public enum LeftRightEnum
    {
        [XmlEnum("0")]
        Left = 0,

        [XmlEnum("1")]
        Right,

        None
    }
}
