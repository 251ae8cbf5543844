/*
 * Describes one field of a layout read from XML attributes: type, field name, content, length,
 * alignment, fill character and format.
 */
using System.Xml.Serialization;

namespace RaldeNo.Integration.Service.Integration.Entities
{
    public class XmlConfigField
    {
        [XmlAttribute("type")]
        public FieldType Type { get; set; }

        [XmlAttribute("fieldname")]
        public string FieldName { get; set; }

        [XmlAttribute("content")]
        public string Content { get; set; }

        [XmlAttribute("length")]
        public int Length { get; set; }

        [XmlAttribute("alignment")]
        public string Alignment { get; set; }

        [XmlAttribute("fill")]
        public string Fill { get; set; }

        [XmlAttribute("format")]
        public string Format { get; set; }

        /// <summary>
        /// Has no XmlAttribute, so XmlSerializer maps it to an InitialPosition child element, not
        /// an attribute.
        /// </summary>
        public int InitialPosition { get; set; }
    }
}
