/*
 * Four choices of what a calculation runs over (all, last steps, up to current, a range), stored
 * in XML as "0" to "3".
 */
using System.Xml.Serialization;

namespace CommonLib.Classes.Mathematics
{
    public enum CalculateBy
    {
        [XmlEnum("0")]
        All = 0,

        [XmlEnum("1")]
        LastSteps,

        [XmlEnum("2")]
        TillCurrent,

        [XmlEnum("3")]
        ForRange
    }
}
