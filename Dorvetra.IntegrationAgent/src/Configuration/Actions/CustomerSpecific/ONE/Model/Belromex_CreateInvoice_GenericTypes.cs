/*
 * Defines the XML shape of the invoice that is POSTed: an Invoice root with four text fields and
 * an InvoiceLines wrapper holding one InvoiceLine element per line. All values are strings, so
 * quantities and prices are sent exactly as the caller formats them.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions.CustomerSpecific.ONE.Model
{
    [Serializable]
    [XmlRoot(Namespace = "", IsNullable = false, ElementName = "Invoice")]
    public class Invoice
    {
        /// <summary>
        /// The list exists from the start, so lines can be added without a null check, and an
        /// invoice with no lines serializes as an empty InvoiceLines element.
        /// </summary>
        public Invoice()
        {
            InvoiceLines = new List<InvoiceLine>();
        }

        [XmlElement(ElementName = "BusinessId")]
        public string BusinessId { get; set; }

        [XmlElement(ElementName = "OrderBy")]
        public string OrderBy { get; set; }  // Kund referens

        [XmlElement(ElementName = "YourReference")]
        public string YourReference { get; set; }  // Kund referens nummer

        [XmlElement(ElementName = "InvoiceText")]
        public string InvoiceText { get; set; } // Omfattning

        [XmlArray(ElementName = "InvoiceLines")]
        [XmlArrayItem(ElementName = "InvoiceLine", IsNullable = false)]
        public List<InvoiceLine> InvoiceLines { get; set; }
    }

    [Serializable]
    public class InvoiceLine
    {
        [XmlElement(ElementName = "AONumber")]
        public string AONumber { get; set; }

        /// <summary>
        /// Quantity and Price are text, so the decimal separator is whatever the caller wrote.
        /// </summary>
        [XmlElement(ElementName = "Quantity")]
        public string Quantity { get; set; }

        [XmlElement(ElementName = "Price")]
        public string Price { get; set; }

        [XmlElement(ElementName = "Description")]
        public string Description { get; set; }

        [XmlElement(ElementName = "VatId")]
        public string VatId { get; set; }
    }
}
