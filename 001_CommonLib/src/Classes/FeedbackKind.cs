/*
 * Marks feedback as good or bad, stored in XML as "0" and "1".
 */
using System.Xml.Serialization;

namespace CommonLib.Classes
{
    public enum FeedbackKind
    {
        [XmlEnum("0")]
        Good = 0,

        [XmlEnum("1")]
        Bad
    }
}
