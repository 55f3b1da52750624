// Stands in for the Live REST API's XML messages: XML posted to /messages/xml is kept, and the reply
// names its root element and length.
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace LiveApi
{
    partial class Api
    {
        static readonly List<object> XmlMessages = new List<object>();

        static void RegisterXmlMessages()
        {
            Map("POST", "/messages/xml", PostXml);
            Map("GET", "/messages/xml", c => Page(XmlMessages, c));
        }

        static object PostXml(Call call)
        {
            XDocument document;
            try
            {
                document = XDocument.Parse(call.Text);
            }
            catch (XmlException e)
            {
                throw new ApiError(400, e.Message);
            }

            var id = NewId();
            var root = document.Root.Name.LocalName;
            var elements = document.Descendants().Count();
            XmlMessages.Add(new { Id = id, Root = root, Length = call.Text.Length, Elements = elements, Xml = call.Text });
            return new { success = true, Id = id, root, length = call.Text.Length, elements };
        }
    }
}
