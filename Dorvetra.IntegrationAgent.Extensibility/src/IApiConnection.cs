/*
 * An HTTP-style client for a remote API. A caller first calls Initialize with the URL, key,
 * credentials and configuration id, and can then check Connected or call EnsureConnection.
 * Requests can be plain, form-encoded, multipart with attachments, XML or JSON, and most return
 * the response as a string.
 */
using System;

namespace Dorvetra.IntegrationAgent.Extensibility
{
    public interface IApiConnection
    {
        /// <summary>
        /// The last two parameters are optional: apiArgs defaults to an empty string and
        /// shouldEnsureConnection to true.
        /// </summary>
        void Initialize(string apiUrl, string apiKey, string apiUsername,
            string apiPassword, string configurationId, string apiArgs = "", bool shouldEnsureConnection = true);

        bool Connected { get; }
        bool EnsureConnection();

        /// <summary>
        /// If omitted, contentType is form-urlencoded, httpMethod is GET and parameters is empty.
        /// </summary>
        string Request(
           String url, String contentType = "application/x-www-form-urlencoded", String httpMethod = "GET",
           String parameters = "", Type typeOfAction = null, string ticket = null);

        string RequestAPI(
            string pathAndQuery,
            string httpMethod,
            string parameters,
            Type typeOfAction,
            string contentType = "application/x-www-form-urlencoded");

        /// <summary>
        /// Several request methods also take an optional ticket argument.
        /// </summary>
        string Ticket { get; }

        string MultipartFormRequest(
            string url,
            System.Collections.Generic.Dictionary<string, string> parameters,
            Type typeOfAction,
            string paramFilters,
            bool includeAttachments,
            System.Collections.Generic.Dictionary<string, string> attachments,
            string ticket = null);

        string PostXml(
            string url,
            string xml,
            string ticket = null);

        /// <summary>
        /// One overload writes a single file part under formKey; the other writes the argument
        /// pairs, filtered by paramFilters, between mimeBoundary markers.
        /// </summary>
        void WriteMultipartFormData(System.IO.Stream stream, System.IO.FileInfo file, string mimeBoundary, string mimeType, string formKey);
        void WriteMultipartFormData(System.IO.Stream stream, string mimeBoundary,
          System.Collections.Generic.Dictionary<string, string> arguments, string paramFilters);

        /// <summary>
        /// The generic form deserializes the response into T, and the void form sends an optional
        /// body.
        /// </summary>
        T JsonRequest<T>(
            string url,
            string httpMethod,
            Type typeOfAction);

        void JsonRequest(
            string url,
            string httpMethod,
            Type typeOfAction,
            object body = null);
    }
}
