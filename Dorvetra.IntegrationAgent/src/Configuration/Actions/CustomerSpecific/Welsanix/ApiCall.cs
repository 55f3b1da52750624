/*
 * Finds object ids through the JSON API of an IApiConnection and downloads file content over plain
 * HTTP into a working folder. GetFormId picks an instance's folder object, GetObjectData finds a
 * named file under it, and DownloadFile writes that file's bytes to disk. The connection handles
 * the JSON requests and also supplies the Ticket header for downloads. The lookups rethrow their
 * failures as HttpException naming the ids involved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration.Actions.CustomerSpecific.Welsanix
{
    public class ApiCall
    {
	    private readonly IApiConnection _apiConnection;
	    private readonly Type _actionType;
	    private readonly string _apiUrl;

	    public ApiCall(IApiConnection apiConnection, Type actionType, string apiUrl)
	    {
		    _apiConnection = apiConnection;
		    _actionType = actionType;
		    _apiUrl = apiUrl;
	    }
	    
	    /// <summary>
	    /// Lists the instance's objects and returns the id of the one whose DataId equals dataId,
	    /// paired with false. When dataId is "signeradeDokument" and nothing matches, an object
	    /// named "Signerade dokument" is used instead and true is returned, which tells
	    /// GetObjectData to search one level deeper.
	    /// </summary>
	    public (string objectId, bool containsNamedFolder) GetFormId(string instanceId, string dataId)
	    {
		    try
		    {
			    var route = "/api/v1.1/Instances/" + instanceId + "/Objects";
				var instanceObjects = _apiConnection.JsonRequest<JsonResultEntity<ObjectEntityHttpGet>>(route, "GET", _actionType).Data;

				if (instanceObjects == null)
				{
					throw new ApplicationException("Response contained null, getting instanceObjects (GetFormId)");
				}

				var folder = instanceObjects.FirstOrDefault(i => i.DataId == dataId);

				if (folder == null && dataId == "signeradeDokument")
				{
					var signeradeDokument = instanceObjects.FirstOrDefault(i => i.Name == "Signerade dokument");

					if (signeradeDokument != null)
					{
						return (signeradeDokument.Id, true);
					} 
				}
				
				return (folder.Id, false);
		    }
		    catch (Exception e)
		    {
			    // Every exception above, including the ApplicationException for a null list, ends
			    // up here as an HttpException carrying the instance id.
			    throw new HttpException($"Unable to GET formId for instanceId {instanceId}. {e.Message}");
		    }
	    }

	    /// <summary>
	    /// With isFolderId true, the method finds the child named "Signerade dokument" and calls
	    /// itself once on that child with isFolderId false. Otherwise it returns the child whose
	    /// Name equals fileName, or null.
	    /// </summary>
	    public ObjectEntityHttpGet GetObjectData(string formId, string fileName, bool isFolderId)
	    {
		    try
		    {
			    var route = "/api/v1.1/Objects/" + formId + "/Objects";
			    var data = _apiConnection.JsonRequest<JsonResultEntity<ObjectEntityHttpGet>>(route, "GET", _actionType).Data;

			    if (data == null)
			    {
				    throw new HttpException("response returned null (GetObjectData)");
			    }

			    if (isFolderId)
			    {
				    formId = data.FirstOrDefault(r => r.Name == "Signerade dokument").Id;
				    return GetObjectData(formId, fileName, false);
			    }

			    return data.FirstOrDefault(r => r.Name == fileName);
		    }
		    catch (Exception e)
		    {
			    throw new HttpException($"Unable to GET ObjectData for formId (Data.Id): {formId} containing fileName: {fileName}. {e.Message}");
		    }
	    }
		
	    /// <summary>
	    /// Returns the path actually written, which gets a "(n)" prefix when fileName is already
	    /// taken in the folder.
	    /// </summary>
	    public string DownloadFile(string fileObjectId, string fileName, string containingZipPath)
	    {
		    var filePath = Path.Combine(containingZipPath, fileName);
		    if (File.Exists(filePath))
		    {
			    filePath = SetNewFileName(containingZipPath, fileName);
		    }
		    using (var fileContents = GetBaliFileStream(fileObjectId))
		    using (var outputStream = File.Create(filePath))
		    {
			    fileContents.CopyTo(outputStream);
		    }

		    return filePath;
	    }
		
	    /// <summary>
	    /// The caller owns the returned response stream; DownloadFile disposes it after copying.
	    /// </summary>
	    private Stream GetBaliFileStream(string objectId)
	    {
		    try
		    {
			    var route = $"/objects/{objectId}/file";
			    var request = (HttpWebRequest)WebRequest.Create(_apiUrl + route);
			    request.Method = "GET";
			    request.Headers.Add("Ticket", _apiConnection.Ticket);
			    var response = (HttpWebResponse)request.GetResponse();
			    return response.GetResponseStream();
		    }
		    catch (Exception e)
		    {
			    throw new HttpException($"Unable to download file with objectId: {objectId}. {e.Message}");
		    }
	    }

	    /// <summary>
	    /// Tries "(1)a.pdf", then "(2)a.pdf", and so on, and returns the first path that does not
	    /// exist yet.
	    /// </summary>
	    private string SetNewFileName(string containingZipPath, string fileName)
	    {
		    var filePath = "";
		    var count = 1;

		    while (true)
		    {
			    var iterationFilename = fileName;
			    iterationFilename = iterationFilename.Insert(0, string.Format("({0})", count));
			    var iterationPath = Path.Combine(containingZipPath, iterationFilename);
			    if (!File.Exists(iterationPath))
			    {
				    filePath = iterationPath;
				    break;
			    }
			    count++;
		    }

		    return filePath;
	    }
    }
}
