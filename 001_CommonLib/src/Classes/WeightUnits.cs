/*
 * Weight units N, lbs and kg, written to XML as "0", "1" and "2".
 */
using System.Xml.Serialization;

namespace CommonLib.Classes
{
    public enum WeightUnits
    {
        [XmlEnum("0")]
        N = 0,

        [XmlEnum("1")]
        lbs,

        [XmlEnum("2")]
        kg
    }
}
