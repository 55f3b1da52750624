/*
 * Static helpers for plain GET and form-encoded POST calls. GETResponse builds and sends the GET
 * and hands back the raw response, and GETString reads that response into trimmed text. POST sends
 * a UTF-8 body with a "ticket" header. Both report failures through the out status code, set to
 * InternalServerError, rather than by throwing a WebException.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent {
    class HTTPRequest {

        public static string GETString(string url, out HttpStatusCode statusCode, string parameters = null, IDictionary<string, string> headers = null) {
            
            // A null response means the request failed, and statusCode is already set to
            // InternalServerError.
            var response = GETResponse(url, out statusCode, parameters, headers);
            if (response == null) {
                return null;
            }

            // Disposing the reader also closes the response that GETResponse handed over.
            using (var streamReader = new StreamReader(response.GetResponseStream())) {
                return streamReader.ReadToEnd().Trim();
            }
        }

        public static WebResponse GETResponse(string url, out HttpStatusCode statusCode, string parameters = null, IDictionary<string, string> headers = null) {
            // a GET carries no body, so any parameters go on the query string
            WebRequest request = WebRequest.Create(parameters != null ? url + (url.Contains("?") ? "&" : "?") + parameters : url);
            request.ContentType = "application/x-www-form-urlencoded";
            request.Method = "GET";

            // add any headers (name and value) here...
            if (headers != null) {
                foreach (var h in headers) {
                    request.Headers.Add(h.Key, h.Value);
                }
            }

            // try to GET response data
            try {
                var response = request.GetResponse() as HttpWebResponse;
                statusCode = response.StatusCode;

                // The caller owns the returned response and must close it.
                return response;
            }
            catch (System.Net.WebException) {
            }

            // Any WebException, including an error status from the server, is reported as
            // InternalServerError, so the server's actual code is not passed on.
            statusCode = HttpStatusCode.InternalServerError;

            return null;
        }

        public static string POST(string url, string requestBody, string ticket, out HttpStatusCode statusCode) {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "application/x-www-form-urlencoded";
            request.PreAuthenticate = false;
            request.Method = "POST";
            request.Headers.Add("ticket", ticket);
            var postData = Encoding.UTF8.GetBytes(requestBody);
            Stream requestStream = null;
            try {
                // ContentLength is set before the request stream is opened. A WebException while
                // writing is swallowed, and the response is still requested below.
                request.ContentLength = postData.Length;
                requestStream = request.GetRequestStream();
                requestStream.Write(postData, 0, postData.Length);
            }
            catch (System.Net.WebException) {
            }
            finally {
                if (requestStream != null) {
                    requestStream.Close();
                }
            }

            try {
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                statusCode = response.StatusCode;

                if (response == null)
                    return null;

                // Closing the reader closes the response, so its connection is free for the next call.
                using (var streamReader = new StreamReader(response.GetResponseStream())) {
                    return streamReader.ReadToEnd().Trim();
                }
            }
            catch (WebException e) {
                statusCode = HttpStatusCode.InternalServerError;
                // On failure, the exception message comes back in place of a body, so callers must
                // check statusCode to tell it apart from real content.
                return e.Message;
            }
        }
    }
}
