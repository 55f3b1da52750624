/*
 * Configures and runs an action that calls a SOAP web service method discovered at run time from
 * its WSDL. ReadXml reads the uri, servicename and methodname attributes, plus param child
 * elements, into Params. Run passes Params, the config variables and earlier action results to
 * VariableHelper.ProcessParameters. WebServiceInvoker then downloads the WSDL, generates client
 * code with the WCF WsdlImporter and ServiceContractGenerator, compiles it with CodeDOM and calls
 * the named method by reflection. When the service or method name is missing, the failed result
 * lists the available choices. The returned string is wrapped in a one-row DataTable so it can be
 * stored like query data.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.Text;
using System.Web.Services.Description;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("invokewebservice")]
    public class InvokeWebServiceAction : IAction, IXmlSerializable
    {
        #region Properties

        public string Id
        {
            get;
            set;
        }

        public int Order
        {
            get;
            set;
        }

        public bool Enabled
        {
            get;
            set;
        }

        public OrderedConfigCollection<IAction> Actions
        {
            get;
            set;
        }

        public string Uri
        {
            get;
            set;
        }

        public string ServiceName
        {
            get;
            set;
        }

        public string MethodName
        {
            get;
            set;
        }

        public Dictionary<string, string> Params
        {
            get;set;
        }

        #endregion Properties

        #region IAction Members

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        #endregion IAction Members

        #region IXmlSerializable Members

        public void ReadXml(XmlReader reader)
        {
            // Params is created only when null, so reading into an object that already holds
            // entries adds to them.
            if (Params == null)
            {
                Params = new Dictionary<string, string>();
            }
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "invokewebservice")
            {
                Id = reader.GetAttribute("id");

                // An absent or empty enabled attribute means enabled; a present one must be an XML
                // boolean or XmlConvert throws a FormatException.
                if (!String.IsNullOrEmpty(reader["enabled"]))
                {
                    Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                }
                else
                {
                    Enabled = true;
                }

                if (!String.IsNullOrEmpty(reader["uri"]))
                {
                    Uri = reader.GetAttribute("uri");
                }

                if (!String.IsNullOrEmpty(reader["servicename"]))
                {
                    ServiceName = reader.GetAttribute("servicename");
                }
                if (!String.IsNullOrEmpty(reader["methodname"]))
                {
                    MethodName = reader.GetAttribute("methodname");
                }

                // Read moves from the start tag to its first child. Each loop pass then either
                // consumes a param element or skips any other element, and the loop ends at the
                // first node that MoveToContent does not stop on as an element.
                reader.Read();
                while (reader.MoveToContent() == XmlNodeType.Element)
                {
                    // An empty <param/> is skipped like any other element, so it adds no key.
                    if (!reader.IsEmptyElement && reader.LocalName.ToLower() == "param")
                    {
                        // A repeated name overwrites the earlier value, and a param without a name
                        // attribute throws on a null key.
                        Params[reader.GetAttribute("name")] = reader.ReadElementContentAsString().Trim();
                    }
                    else
                    {
                        reader.Skip();
                    }
                }
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            throw new NotSupportedException();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        #endregion IXmlSerializable Members

        #region ActionInstance - Inner Class

        public class ActionInstance : IActionInstance
        {
            #region Fields

            private IConfigSettings _config;
            private ITaskData _taskData;
            private InvokeWebServiceAction _action;

            #endregion Fields

            #region Constructors

            public ActionInstance(IConfigSettings config, ITaskData taskData, InvokeWebServiceAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            #endregion Constructors

            #region IActionInstance Members

            public IActionResult Run()
            {
                Dictionary<string, string> args = Helpers.VariableHelper.ProcessParameters(_action.Params, _config.Variables, _taskData.ActionResults);
                // Constructing the invoker downloads the WSDL and compiles the client, so the name
                // checks below run only after that work. A download, import or compile failure
                // throws out of Run.
                WebServiceInvoker invoker = new WebServiceInvoker(new System.Uri(_action.Uri));


                // A missing name gives a failed result whose text lists the choices. With no
                // servicename, the text ends with the full names of the generated client types,
                // joined with commas.
                if (String.IsNullOrEmpty(_action.ServiceName))
                {
                    return new ActionResult
                    {
                        Success = false,
                        ResultText = "Set ServiceName to one of the following services: "
                    + string.Join(",", invoker.EnumerateServices()),
                    };
                }

                // ServiceName is set here but may not match a generated type, in which case
                // EnumerateServiceMethods throws "Service Not Available".
                if (string.IsNullOrEmpty(_action.MethodName))
                {
                    return new ActionResult
                    {
                        Success = false,
                        ResultText = "Set MethodName to one of the following methods: "
                    + string.Join(",", invoker.EnumerateServiceMethods(_action.ServiceName)),
                    };
                }

                // Only the values of args are passed, positionally in the dictionary's enumeration
                // order; param names are not matched to the method's parameter names. The method
                // must return a string or null for the cast in InvokeMethod<T> to succeed.
                string result = invoker.InvokeMethod<string>(_action.ServiceName, _action.MethodName, args.Values.ToArray<object>());

                // One column named Result and one row holding the returned string. The table takes
                // the action's Id as its name when one is set.
                DataTable resultData = new DataTable();
                resultData.Columns.Add("Result");
                DataRow row = resultData.NewRow();
                row["Result"] = result;
                resultData.Rows.Add(row);

                if (!string.IsNullOrEmpty(_action.Id))
                {
                    resultData.TableName = _action.Id;
                }

                return new ActionResult
                {
                    Success = true,
                    ResultText = result,
                    Data = resultData
                };
            }

            /// <summary>
            /// Always null; the result is available only from the return value of Run.
            /// </summary>
            public IActionResult Result
            {
                get
                {
                    return null;
                }
            }

            #endregion IActionInstance Members
        }

        #endregion ActionInstance - Inner Class


        #region Helper Classes

        /// <summary>
        /// Holds a client assembly compiled from one service's WSDL, together with the client types
        /// found in it, keyed by full type name. Each instance downloads and compiles once, in its
        /// constructor, and reuses the assembly for every call.
        /// </summary>
        public class WebServiceInvoker
        {
            Assembly webServiceAssembly;
            List<string> services;
            /// <summary>
            /// Keys match the entries of services. EnumerateServices and EnumerateServiceMethods
            /// read from this dictionary, not from the list.
            /// </summary>
            Dictionary<string, Type> availableTypes;
            /// <summary>
            /// Null when built through the one-argument constructor, as Run does. Downloads then
            /// send the process's default credentials, and calls use no client credential. When
            /// set, this is sent on downloads and used for NTLM on calls.
            /// </summary>
            NetworkCredential credentials;
            Uri webServiceUri;

            public List<string> AvailableServices
            {
                get
                {
                    return services;
                }
            }

            //Constructors
            public WebServiceInvoker(Uri webServiceUri) : this(webServiceUri, null) { }

            public WebServiceInvoker(Uri webServiceUri, NetworkCredential credentials)
            {
                services = new List<string>();
                availableTypes = new Dictionary<string, Type>();
                this.credentials = credentials;
                this.webServiceUri = webServiceUri;
                // The assembly must exist before the loop below scans its exported types, so a
                // failure here leaves no invoker at all.
                webServiceAssembly = BuildAssemblyFromWSDL(webServiceUri);

                foreach (Type type in webServiceAssembly.GetExportedTypes())
                {
                    // Exported types whose names end in Client are taken as the service clients.
                    // Their full names are what ServiceName must hold.
                    if (type.Name.EndsWith("Client"))
                    {
                        services.Add(type.FullName);
                        availableTypes.Add(type.FullName, type);
                    }
                }
            }

            public string DisplayServices()
            {
                return "";
            }

            public string DisplayServiceMethods()
            {
                return "";

            }

            public List<string> EnumerateServices()
            {
                return availableTypes.Keys.ToList();
            }

            /// <summary>
            /// Maps each public instance method declared on the client type to its parameter names.
            /// Overloads share one entry, so their parameter names are appended to the same list:
            /// Get(int id) and Get(string name, int page) give Get mapped to id, name, page.
            /// </summary>
            public Dictionary<string, List<string>> EnumerateServiceMethods(string serviceName)
            {
                Dictionary<string, List<string>> methods = new Dictionary<string, List<string>>();

                if (!availableTypes.ContainsKey(serviceName))
                {
                    throw new Exception("Service Not Available");
                }
                MethodInfo[] methodInfo = availableTypes[serviceName].GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                foreach (MethodInfo m in methodInfo)
                {
                    if (!methods.ContainsKey(m.Name))
                    {
                        methods.Add(m.Name, new List<string>());
                    }
                    foreach (ParameterInfo info in m.GetParameters())
                    {
                        methods[m.Name].Add(info.Name);
                    }
                }
                return methods;
            }

            /// <summary>
            /// The returned object is cast to T, so T must match the runtime type the method
            /// returns; a null return passes for a reference type.
            /// </summary>
            public T InvokeMethod<T>(string serviceName, string methodName, params object[] args)
            {
                return (T)InvokeMethod(serviceName, methodName, args);
            }

            /// <summary>
            /// A new client is built per call. Without credentials the call has no security beyond
            /// TLS for an https address; with credentials it uses transport-level NTLM.
            /// </summary>
            public object InvokeMethod(string serviceName, string methodName, params object[] args)
            {
                // An https address uses Transport security and any other scheme None. With
                // credentials, a plain http address switches to TransportCredentialOnly so that
                // NTLM can be sent without TLS.
                bool https = webServiceUri.Scheme == System.Uri.UriSchemeHttps;
                System.ServiceModel.Channels.Binding binding = new BasicHttpBinding(https ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
                if (credentials != null)
                {
                    ((BasicHttpBinding)binding).Security.Mode = https ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.TransportCredentialOnly;
                    ((BasicHttpBinding)binding).Security.Transport.ClientCredentialType = HttpClientCredentialType.Ntlm;
                }

                // The generated client is created through its constructor taking a Binding and an
                // EndpointAddress, pointed at the same address the WSDL was fetched from.
                object client = webServiceAssembly.CreateInstance(serviceName, false, BindingFlags.CreateInstance | BindingFlags.Default, null, new object[] { binding, new EndpointAddress(webServiceUri.ToString()) }, null, null);
                Type type = client.GetType();
                if (credentials != null)
                {
                    // The ClientCredentials property, its Windows credential and that credential's
                    // settings are reached by reflection, enabling NTLM with the given credential
                    // at the Impersonation level.
                    ClientCredentials cred = (ClientCredentials)type.GetProperty("ClientCredentials").GetValue(client, null);
                    WindowsClientCredential winCred = (WindowsClientCredential)cred.GetType().GetProperty("Windows").GetValue(cred, null);
                    winCred.GetType().GetProperty("AllowNtlm").SetValue(winCred, true, null);
                    winCred.GetType().GetProperty("ClientCredential").SetValue(winCred, credentials, null);
                    winCred.GetType().GetProperty("AllowedImpersonationLevel").SetValue(winCred, TokenImpersonationLevel.Impersonation, null);
                }
                // InvokeMember picks the method by name and by the runtime types of args.
                // Arguments that fit no overload make it throw MissingMethodException.
                return type.InvokeMember(methodName, BindingFlags.InvokeMethod, null, client, args);
            }


            /// <summary>
            /// Parses the WSDL text, imports its contracts and endpoints, and generates client code
            /// into the generator's TargetCompileUnit. Any generator error throws before
            /// compilation starts.
            /// </summary>
            private ServiceContractGenerator BuildServiceContractGenerator(XmlTextReader xmlreader)
            {

                // CanRead checks that the document's root is a WSDL definitions element, without
                // consuming the reader that Read uses next.
                if (!System.Web.Services.Description.ServiceDescription.CanRead(xmlreader))
                {
                    throw new Exception("Invalid Web Service Description");
                }

                System.Web.Services.Description.ServiceDescription sd = System.Web.Services.Description.ServiceDescription.Read(xmlreader);
                MetadataSection section = MetadataSection.CreateFromServiceDescription(sd);
                List<MetadataSection> sections = new List<MetadataSection>
                {
                    section
                };

                WsdlImporter importer = new WsdlImporter(new MetadataSet(sections));

                // This is where you have to import schemas referenced with xs:import; one the
                // importer already holds is not added twice.

                foreach (XmlSchema schema in sd.Types.Schemas)
                {
                    foreach (XmlSchemaObject xmlSchemaObject in schema.Includes)
                    {
                        // Only imports carrying a schemaLocation are fetched. The location is
                        // resolved against the service address, so a relative location replaces
                        // the address's last path segment.
                        if (xmlSchemaObject is XmlSchemaImport && !importer.XmlSchemas.Contains(((XmlSchemaImport)xmlSchemaObject).Namespace))
                        {
                            Uri baseUri = this.webServiceUri;
                            if (!string.IsNullOrEmpty(((XmlSchemaExternal)xmlSchemaObject).SchemaLocation))
                            {
                                Uri resolvedUri = new Uri(baseUri, ((XmlSchemaExternal)xmlSchemaObject).SchemaLocation);
                                // Each imported schema is downloaded with the same credentials and
                                // timeout as the WSDL. Includes or imports inside that schema are
                                // not followed.
                                XmlSchema importedSchema = XmlSchema.Read(GetHttpWebResponse(resolvedUri.ToString()), null);
                                importer.XmlSchemas.Add(importedSchema);
                            }
                        }
                    }
                }

                ServiceContractGenerator xscgen = new ServiceContractGenerator();

                // Contracts are imported before endpoints, and the endpoints' return value is not
                // used. Each contract then adds its generated types to the shared
                // TargetCompileUnit.
                IEnumerable<ContractDescription> contracts = importer.ImportAllContracts();
                importer.ImportAllEndpoints();

                foreach (ContractDescription contractDescription in contracts)
                {
                    xscgen.GenerateServiceContractType(contractDescription);
                }
                if (xscgen.Errors.Count != 0)
                {
                    throw new Exception("There were errors during code compilation.");
                }
                return xscgen;
            }

            private Assembly CompileAssembly(ServiceContractGenerator serviceContractGenerator)
            {
                CodeNamespace nspace = new CodeNamespace();
                CodeCompileUnit compileUnit = new CodeCompileUnit();
                compileUnit.Namespaces.Add(nspace);

                CodeDomProvider codeDomProvider = CodeDomProvider.CreateProvider("CSharp");
                // The generated code is compiled against these framework assemblies.
                // CompilerOptions adds a /lib search folder under Program Files for resolving
                // them.
                string[] assemblies = new[] { "System.Web.Services.dll", "System.Xml.dll", "System.ServiceModel.dll", "System.Configuration.dll", "System.Runtime.Serialization.dll", "System.dll" };
                string frameworkPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                var parameters = new CompilerParameters(assemblies)
                {
                    CompilerOptions = string.Format(" /lib:{0}", string.Format("\"{0}\\Reference Assemblies\\Microsoft\\Framework\\v3.0\"", frameworkPath))
                };
                // The loop throws on the first entry of Errors, which also holds warnings, so any
                // diagnostic stops the build.
                CompilerResults results = codeDomProvider.CompileAssemblyFromDom(parameters, serviceContractGenerator.TargetCompileUnit);

                foreach (CompilerError compilerError in results.Errors)
                {
                    throw new Exception("Compilation Error Creating Assembly");
                }
                return results.CompiledAssembly;
            }

            private Assembly BuildAssemblyFromWSDL(Uri webServiceUri)
            {
                if (String.IsNullOrEmpty(webServiceUri.ToString()))
                {
                    throw new Exception("Web Service Not Found");
                }

                // The WSDL address is the service address text with ?wsdl appended, so Uri must be
                // the endpoint address without a query string.
                XmlTextReader reader = new XmlTextReader(GetHttpWebResponse(webServiceUri.ToString() + "?wsdl"));
                // With no resolver, the reader fetches no external DTDs or entities. Schema
                // imports are fetched explicitly in BuildServiceContractGenerator instead.
                reader.XmlResolver = null;

                ServiceContractGenerator serviceContractGenerator = BuildServiceContractGenerator(reader);

                return CompileAssembly(serviceContractGenerator);
            }

            private TextReader GetHttpWebResponse(string url)
            {
                if (string.IsNullOrEmpty(url))
                {
                    throw new Exception("url Cannot be empty");
                }
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                // Each download, whether of the WSDL or of an imported schema, may take up to 5000
                // milliseconds before timing out.
                httpWebRequest.Timeout = 5000;
                if (credentials == null)
                {
                    httpWebRequest.UseDefaultCredentials = true;
                }
                else
                {
                    httpWebRequest.Credentials = credentials;
                }
                // The body is read whole and the response disposed, so that the connection is
                // freed for the next download.
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    // The body is decoded with code page 1252 whatever charset the response
                    // declares.
                    Encoding encoding = Encoding.GetEncoding(1252);
                    return new StringReader(new StreamReader(httpWebResponse.GetResponseStream(), encoding).ReadToEnd());
                }
            }
        }
        #endregion Helper Classes
    }
}
