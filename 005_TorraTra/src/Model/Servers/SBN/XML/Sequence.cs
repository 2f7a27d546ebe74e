/*
 * Position of one media item within a series, written as the actual and total attributes of its
 * sequence element.
 */
using System.Xml.Serialization;

namespace TorraTra.Model.Servers.SBN.XML
{
    public class Sequence
    {
        [XmlAttribute("actual")]
        public uint actual;

        [XmlAttribute("total")]
        public uint total;

        public Sequence()
        {
        }

        public Sequence(uint actual, uint total)
        {
            this.actual = actual;
            this.total = total;
        }
    }
}
