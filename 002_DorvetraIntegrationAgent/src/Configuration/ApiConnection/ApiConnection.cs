using System;
using System.Collections.Generic;
using System.IO;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration.ApiConnection
{
    /// <summary>
    /// Connection to the Live REST API: logs in for a ticket and sends requests carrying it.
    /// </summary>
    public class ApiConnection : IApiConnection
    {
        private readonly UserAgentGenerator _userAgentGenerator;

        public ApiConnection(UserAgentGenerator userAgentGenerator)
        {
            _userAgentGenerator = userAgentGenerator;
        }

        public bool Connected { get; private set; }
        public string Ticket { get; private set; }

        public void Initialize(string apiUrl, string apiKey, string apiUsername, string apiPassword, string configurationId,
            string apiArgs = "", bool shouldEnsureConnection = true)
        {
            throw new NotImplementedException("[api]");
        }

        public bool EnsureConnection()
        {
            throw new NotImplementedException("[api]");
        }

        public string Request(string url, string contentType = "application/x-www-form-urlencoded", string httpMethod = "GET",
            string parameters = "", Type typeOfAction = null, string ticket = null)
        {
            throw new NotImplementedException("[api]");
        }

        public string RequestAPI(string pathAndQuery, string httpMethod, string parameters, Type typeOfAction,
            string contentType = "application/x-www-form-urlencoded")
        {
            throw new NotImplementedException("[api]");
        }

        public string MultipartFormRequest(string url, Dictionary<string, string> parameters, Type typeOfAction, string paramFilters,
            bool includeAttachments, Dictionary<string, string> attachments, string ticket = null)
        {
            throw new NotImplementedException("[api]");
        }

        public string PostXml(string url, string xml, string ticket = null)
        {
            throw new NotImplementedException("[api]");
        }

        public void WriteMultipartFormData(Stream stream, FileInfo file, string mimeBoundary, string mimeType, string formKey)
        {
            throw new NotImplementedException("[api]");
        }

        public void WriteMultipartFormData(Stream stream, string mimeBoundary, Dictionary<string, string> arguments, string paramFilters)
        {
            throw new NotImplementedException("[api]");
        }

        public T JsonRequest<T>(string url, string httpMethod, Type typeOfAction)
        {
            throw new NotImplementedException("[api]");
        }

        public void JsonRequest(string url, string httpMethod, Type typeOfAction, object body = null)
        {
            throw new NotImplementedException("[api]");
        }
    }
}
