// Stands in for a SOAP 1.1 web service (document/literal) for the callws and invokewebservice actions.
// Also stands in for the customer's invoice web service of the createesabinvoice action at POST /invoices.
// Usage: SoapService.exe PORT. Listens on http://127.0.0.1:PORT/ only; any other path is the SOAP service.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace SoapService
{
    /// <summary>
    /// Serves its WSDL at ?wsdl and the schema it imports at ?xsd, and answers two operations
    /// computed from the request: Upper gives each child's text in upper case, one UpperResult per
    /// child, and Add gives the sum of the children's numbers. The operation is named by the
    /// SOAPAction header, which must be present; "*" or empty means the body's first element.
    /// Posted XML is read in the charset its Content-Type declares, as a real service reads it.
    /// </summary>
    public static class Program
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Ns = "urn:jalnerex:calc";
        private static readonly string[][] Operations = { new[] { "Upper", "text" }, new[] { "Add", "a", "b" } };

        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("listening");
            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                var url = request.Url.GetLeftPart(UriPartial.Path);
                int status = 200; string body;
                try
                {
                    if (request.HttpMethod == "GET" && request.Url.Query.StartsWith("?wsdl", StringComparison.OrdinalIgnoreCase))
                        body = Wsdl(url);
                    else if (request.HttpMethod == "GET" && request.Url.Query.StartsWith("?xsd", StringComparison.OrdinalIgnoreCase))
                        body = Schema();
                    else if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/invoices")
                        body = Invoice(XDocument.Load(new StreamReader(request.InputStream, Charset(request.ContentType))));
                    else
                        body = Answer(request.Headers["SOAPAction"], XDocument.Load(new StreamReader(request.InputStream, Charset(request.ContentType))));
                }
                catch (Exception e)
                {
                    status = 500;
                    body = Envelope(new XElement(Soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", e.Message)));
                }
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// The charset a Content-Type declares, or UTF-8 when it declares none.
        /// </summary>
        private static Encoding Charset(string contentType)
        {
            var charset = contentType == null ? null : new System.Net.Mime.ContentType(contentType).CharSet;
            return charset == null ? Encoding.UTF8 : Encoding.GetEncoding(charset);
        }

        private static string Answer(string soapAction, XDocument envelope)
        {
            if (soapAction == null)
                throw new ArgumentException("The SOAPAction header is missing.");
            var input = envelope.Root.Element(Soap + "Body").Elements().First();
            var action = soapAction.Trim('"');
            var operation = action == "" || action == "*" ? input.Name.LocalName : action.Substring(action.LastIndexOf('/') + 1);
            var values = input.Elements().Select(e => e.Value).ToList();
            var results = operation == "Upper" ? values.Select(v => v.ToUpperInvariant())
                : operation == "Add" ? new[] { values.Sum(v => decimal.Parse(v, CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture) }
                : throw new ArgumentException("Unknown operation '" + operation + "'.");
            return Envelope(new XElement(Ns + (operation + "Response"), results.Select(r => new XElement(Ns + (operation + "Result"), r))));
        }

        private static int _orders;

        /// <summary>
        /// Stands in for the customer's invoice web service: reads the posted Invoice and answers an
        /// Invoice holding a new OrderNumber (a running number, the business id and the line count),
        /// the number of lines and their total. An invoice without lines is refused.
        /// </summary>
        private static string Invoice(XDocument invoice)
        {
            var lines = invoice.Root.Name.LocalName != "Invoice" ? null : invoice.Root.Element("InvoiceLines")?.Elements("InvoiceLine").ToList();
            if (lines == null || lines.Count == 0)
                throw new ArgumentException("The invoice has no lines.");
            Func<XElement, string, decimal> number = (line, name) => decimal.Parse((string)line.Element(name), CultureInfo.InvariantCulture);
            var total = lines.Sum(l => number(l, "Quantity") * number(l, "Price"));
            return new XElement("Invoice", new XElement("OrderNumber", $"{++_orders}-{(string)invoice.Root.Element("BusinessId")}-{lines.Count}"),
                new XElement("Lines", lines.Count), new XElement("Total", total.ToString(CultureInfo.InvariantCulture))).ToString();
        }

        private static string Envelope(XElement content) =>
            new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", content)).ToString();

        private static string Schema()
        {
            XNamespace s = "http://www.w3.org/2001/XMLSchema";
            Func<string, XElement> text = name => new XElement(s + "element", new XAttribute("minOccurs", 0), new XAttribute("name", name), new XAttribute("type", "s:string"));
            return new XElement(s + "schema", new XAttribute(XNamespace.Xmlns + "s", s), new XAttribute("targetNamespace", Ns),
                new XAttribute("elementFormDefault", "qualified"),
                Operations.SelectMany(o => new[]
                {
                    new XElement(s + "element", new XAttribute("name", o[0]), new XElement(s + "complexType",
                        new XElement(s + "sequence", o.Skip(1).Select(text)))),
                    new XElement(s + "element", new XAttribute("name", o[0] + "Response"), new XElement(s + "complexType",
                        new XElement(s + "sequence", text(o[0] + "Result")))),
                })).ToString();
        }

        private static string Wsdl(string url)
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?><wsdl:definitions xmlns:wsdl=\"http://schemas.xmlsoap.org/wsdl/\"")
              .Append(" xmlns:soap=\"http://schemas.xmlsoap.org/wsdl/soap/\" xmlns:s=\"http://www.w3.org/2001/XMLSchema\"")
              .Append(" xmlns:tns=\"urn:jalnerex:calc\" targetNamespace=\"urn:jalnerex:calc\"><wsdl:types>")
              .Append("<s:schema targetNamespace=\"urn:jalnerex:calc/imports\"><s:import namespace=\"urn:jalnerex:calc\" schemaLocation=\"?xsd=1\"/></s:schema></wsdl:types>");
            foreach (var o in Operations)
                sb.Append($"<wsdl:message name=\"{o[0]}In\"><wsdl:part name=\"parameters\" element=\"tns:{o[0]}\"/></wsdl:message>")
                  .Append($"<wsdl:message name=\"{o[0]}Out\"><wsdl:part name=\"parameters\" element=\"tns:{o[0]}Response\"/></wsdl:message>");
            sb.Append("<wsdl:portType name=\"CalcSoap\">");
            foreach (var o in Operations)
                sb.Append($"<wsdl:operation name=\"{o[0]}\"><wsdl:input message=\"tns:{o[0]}In\"/><wsdl:output message=\"tns:{o[0]}Out\"/></wsdl:operation>");
            sb.Append("</wsdl:portType><wsdl:binding name=\"CalcSoap\" type=\"tns:CalcSoap\"><soap:binding transport=\"http://schemas.xmlsoap.org/soap/http\"/>");
            foreach (var o in Operations)
                sb.Append($"<wsdl:operation name=\"{o[0]}\"><soap:operation soapAction=\"urn:jalnerex:calc/{o[0]}\" style=\"document\"/>")
                  .Append("<wsdl:input><soap:body use=\"literal\"/></wsdl:input><wsdl:output><soap:body use=\"literal\"/></wsdl:output></wsdl:operation>");
            sb.Append("</wsdl:binding><wsdl:service name=\"Calc\"><wsdl:port name=\"CalcSoap\" binding=\"tns:CalcSoap\"><soap:address location=\"")
              .Append(url).Append("\"/></wsdl:port></wsdl:service></wsdl:definitions>");
            return sb.ToString();
        }
    }
}
