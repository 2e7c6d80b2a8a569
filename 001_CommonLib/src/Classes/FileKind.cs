/*
 * Kinds of file (Pdo, Ascii or other), stored in XML as "0", "1" and "2".
 */
using System.Text;
using System.Xml.Serialization;

namespace CommonLib.Classes
{
    public enum FileKind
    {
        [XmlEnum("0")]
        Pdo = 0,

        [XmlEnum("1")]
        Ascii,

        [XmlEnum("2")]
        Other
    }
}
