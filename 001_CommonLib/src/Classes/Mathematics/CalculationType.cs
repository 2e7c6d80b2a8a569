/*
 * Whether values come from a file or from a measurement, written to XML as "0" or "1".
 */
using System.Xml.Serialization;

namespace CommonLib.Classes.Mathematics
{
    public enum CalculationType
    {
        [XmlEnum("0")]
        FromFile = 0,
        [XmlEnum("1")]
        FromMeasure
    }
}
