/*
 * XmlSerializer maps a picklist file onto these types: an Order root holding an Envelope, a Header
 * and a Rows wrapper of Row elements, with the envelope timestamp taken from its DateTime
 * attribute.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions.CustomerSpecific.Pellarel
{
    [Serializable]
    [XmlRoot(Namespace = "", IsNullable = false, ElementName = "Order")]
    public class Plocklista_Order
    {
        [XmlElement(ElementName = "Envelope")]
        public Plocklista_Envelope Envelope { get; set; }

        [XmlElement(ElementName = "Header")]
        public Plocklista_Header Header { get; set; }

        [XmlArray("Rows")]
        [XmlArrayItem(ElementName = "Row")]
        public List<Plocklista_Row> Rows { get; set; }
    }

    [Serializable]
    public class Plocklista_Envelope
    {
        [XmlAttribute(AttributeName = "DateTime")]
        public string DateTime { get; set; }

        /// <summary>
        /// Read-only, so XmlSerializer skips it; an attribute shorter than ten characters throws
        /// ArgumentOutOfRangeException, and a missing one throws NullReferenceException.
        /// </summary>
        public string Date { get { return this.DateTime.Substring(0, 10); } }
    }
}
