/*
 * Uploads one file to an instance's objects endpoint through an API connection, taking the file's
 * path from the first cell of a data table. Run checks the path with the file-info provider, posts
 * the file as a multipart form, then parses the JSON reply. A missing file or a rejected reply
 * becomes a failed result rather than an exception.
 */
using System;
using System.Data;
using Dorvetra.IntegrationAgent.Configuration.Exceptions;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    public class UploadFileToInstanceActionInstance : IActionInstance
    {
        private IActionResult _result;
        public IActionResult Result => this._result;

        private readonly IApiConnection _apiConnection;
        private readonly string _url;
        private readonly string _instanceId;
        private readonly DataTable _fileToSend;
        private readonly IFileInfoProvider _fileInfoProvider;

        public UploadFileToInstanceActionInstance(IApiConnection apiConnection, IFileInfoProvider fileInfoProvider, DataTable fileToSend, string instanceId,
            string url)
        {
            _fileToSend = fileToSend;
            _fileInfoProvider = fileInfoProvider;
            this._apiConnection = apiConnection;
            _instanceId = instanceId;
            this._url = url;
            // Result starts as a failure, so reading it before Run, or after Run throws an
            // exception it does not catch, reports the action as not run.
            this._result = new ActionResult { Success = false, ResultText = "uploadfiletoinstance - has not run."};
        }

        public IActionResult Run()
        {
            try
            {
                var filePath = GetFilePath(_fileToSend);
                ValidateFileExists(filePath, _fileInfoProvider);
                SendFile(filePath);

                this._result = new ActionResult
                {
                    Success = true,
                    ResultText = "uploadfiletoinstance - Successful"
                };

                return this._result;
            }
            catch (Exception e) when (e is FileNotFoundException { } or DorvetraApiCallException { })
            {
                this._result = new ActionResult
                {
                    Success = false,
                    ResultText = e.Message
                };
                return this._result;
            }
        }

        private string GetFilePath(DataTable fileToSend)
        {
            // Uses row 0, column 0 as the path; Field<string> returns null for a DBNull cell.
            return fileToSend.Rows[0].Field<string>(0);
        }

        private void ValidateFileExists(string filePath, IFileInfoProvider fileInfoProvider)
        {
            if (!fileInfoProvider.ValidFilePath(filePath))
            {
                throw  new FileNotFoundException("uploadfiletoinstance - could not find the file: "+  filePath + ".");
            }   
        }

        private void SendFile(string filePath)
        {
            // Trimming the trailing slash keeps a single separator: base "root/" and instance "7"
            // give "root/Instances/7/Objects". The dictionary key is the local file path.
            var responseBodyAsString = _apiConnection.MultipartFormRequest(
                _url.TrimEnd('/') + "/Instances/" + _instanceId + "/Objects", 
                    null, typeof(UploadFileToInstanceAction), null, true, 
                    new Dictionary<string, string>
                    {
                        {filePath, "nameForFileInPostRequest needs to be unique"}  
                    });

            ValidateResponse(responseBodyAsString);
        }

        private void ValidateResponse(string? responseBodyAsString)
        {
            // A null body is deserialized as an empty string, which yields null and so counts as a
            // parse failure.
            dynamic jsonResponseBody = JsonConvert.DeserializeObject<dynamic>(responseBodyAsString ?? "");

            var failedToParseApiResponse = jsonResponseBody == null;
            // The member is read only after a successful parse, so it is never accessed on null.
            var apiReportedUploadFailedWithMsg = !failedToParseApiResponse && jsonResponseBody.success == false;

            if (failedToParseApiResponse || apiReportedUploadFailedWithMsg)
            {
                throw new DorvetraApiCallException("uploadfiletoinstance - failed to upload the file and got the response " + responseBodyAsString);
            }
        }
    }
}
