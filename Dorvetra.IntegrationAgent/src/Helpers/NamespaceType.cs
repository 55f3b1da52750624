/*
 * Groups an XML namespace with a prefix and a type name string.
 */
using System;
using System.Xml.Linq;

namespace Dorvetra.IntegrationAgent.Helpers
{
    public class NamespaceType
    {
        public XNamespace Namespace { get; set; }
        public string Prefix { get; set; }
        public string Type { get; set; }
    }
}
