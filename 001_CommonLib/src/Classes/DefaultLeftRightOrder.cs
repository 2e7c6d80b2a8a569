/*
 * Two orders of red and blue, written to XML as "0" and "1".
 */
using System.Xml.Serialization;

namespace CommonLib.Classes
{
    public enum DefaultLeftRightOrder
    {
        [XmlEnum("0")]
        RedBlue = 0,

        [XmlEnum("1")]
        BlueRed
    }
}
