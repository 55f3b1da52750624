/*
 * Builds the Personalarkiv model from the row dictionary and downloads each listed file into the
 * working folder through ApiCall. For every non-empty "kategori" column, GetCategoryFiles resolves
 * the form id for the run's dataId and builds one target file name from the personal number and
 * dates. It then downloads each non-empty file column belonging to that category. Downloaded files
 * share that target name, so DownloadFile's "(n)" prefixes keep them apart, and the resulting
 * names are recorded in the model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration.Actions.CustomerSpecific.Welsanix
{
    public class PersonalarkivHandler
    {
        private readonly ApiCall _apiCall;
        private readonly string _containingZipPath;
        private readonly string _dataId;
        private readonly bool _getOnlyFirstFile;

        public PersonalarkivHandler(ApiCall apiCall, string containingZipPath, string dataId, bool getOnlyFirstFile)
        {
	        _apiCall = apiCall;
	        _containingZipPath = containingZipPath;
	        _dataId = dataId;
	        _getOnlyFirstFile = getOnlyFirstFile;
        }
        
        /// <summary>
        /// A missing first or last name leaves just the other part around a space.
        /// </summary>
        public Personalarkiv FillTemplate(Dictionary<string, string> data, string personalNumber)
        {
            var firstName = data.FirstOrDefault(kvp => kvp.Key == "fornamn").Value;
            var lastName = data.FirstOrDefault(kvp => kvp.Key == "efternamn").Value;

            var fullname = $"{firstName} {lastName}";
            
            var personalarkiv = new Personalarkiv()
            {
	            Arkivobjekttyp = new Arkivobjekttyp()
	            {
		            Namn = fullname,
		            Personnummer = personalNumber,
		            Handlingstyper = GetHandlingsTyper(data, personalNumber)
	            }
            };
            return personalarkiv;
        }
        
        private List<Handlingstyp> GetHandlingsTyper(Dictionary<string, string> data, string personalNumber)
        {
	        var handlingsTypList = new List<Handlingstyp>();

	        var categoryNumbers = data.Where(kvp => kvp.Key.Contains("kategori")).ToList();
	        
	        try
	        {
		        foreach (var number in categoryNumbers)
		        {
			        if (string.IsNullOrEmpty(number.Value))
			        {
				        continue;
			        }

			        // Only the key's last character is taken as the category number, so
			        // "kategori3" selects keys containing "fil3_".
			        var categoryNumber = number.Key.Last().ToString();
			        var filesInCategory = GetCategoryFiles(categoryNumber, data, personalNumber);

			        if (filesInCategory.Count == 0)
			        {
				        continue;
			        }

			        handlingsTypList.Add(new Handlingstyp() {Kategori = number.Value, Filer = filesInCategory});

			        // With GetOnlyFirstFile set, the loop stops after the first category that
			        // yielded files.
			        if (_getOnlyFirstFile)
			        {
				        break;
			        }
		        }
		        return handlingsTypList;
	        }
	        catch (Exception e)
	        {
		        throw new ApplicationException(e.Message);
	        }
        }

        /// <summary>
        /// Calls GetFormId once per category, and an empty form id stops the whole build with
        /// HttpException.
        /// </summary>
        private List<Fil> GetCategoryFiles(string categoryNumber, Dictionary<string, string> data, string personalNumber)
        {
	        var instanceId = "";
	        var desiredFormId = "";
	        var containsNamedFolder = false;
	        
	        try
	        {
		        instanceId = data.FirstOrDefault(kvp => kvp.Key == "instanceId").Value;
		        (desiredFormId, containsNamedFolder) = _apiCall.GetFormId(instanceId, _dataId);
		        
		        if (string.IsNullOrEmpty(desiredFormId))
		        {
			        throw new HttpException($"Could not fetch formId for instanceId: {instanceId}");
		        }
	        }
	        catch (Exception e)
	        {
		        throw new HttpException(e.Message);
	        }
	        
	        var files = new List<Fil>();

	        var fromDate = GetFromDate(data);
	        var toDate = GetToDate(data);
	        // Every file in the run gets the same target name, so the second download of "P
	        // F-tv.pdf" is stored as "(1)P F-tv.pdf".
	        var desiredFileName = GetDesiredFileName(personalNumber, fromDate, toDate);
	        
	        var filesInCategory = data.Where(kvp => kvp.Key.Contains($"fil{categoryNumber}_")).ToList();
	        foreach (var file in filesInCategory)
	        {
		        if (string.IsNullOrEmpty(file.Value))
		        {
			        continue;
		        }
		        var fileData = GetFile(file.Value, desiredFormId, desiredFileName, containsNamedFolder);
		        files.Add(fileData);
	        }

	        return files;
        }

        /// <summary>
        /// franDatum is preferred and franDatumEx is the fallback. GetToDate likewise prefers
        /// tillDatum, then forlangningTom.
        /// </summary>
        private string GetFromDate(Dictionary<string, string> data)
        {
	        var fromDate = data.FirstOrDefault(kvp => kvp.Key == "franDatum").Value;
	        var fromDateEx = data.FirstOrDefault(kvp => kvp.Key == "franDatumEx").Value;
	        
	        if (!string.IsNullOrEmpty(fromDate))
	        {
		        return fromDate;
	        }
	        
	        return fromDateEx;
        }

        private string GetToDate(Dictionary<string, string> data)
        {
	        var toDate = data.FirstOrDefault(kvp => kvp.Key == "tillDatum").Value;
	        var toDateEx = data.FirstOrDefault(kvp => kvp.Key == "forlangningTom").Value;
	        
	        if (!string.IsNullOrEmpty(toDate))
	        {
		        return toDate;
	        }
	        
	        return toDateEx;
        }

        private Fil GetFile(string fileName, string formId, string desiredFileName, bool isFolderId)
        {
	        // Drops the last 37 characters of the column value to get the name stored in the API.
	        var actualFileName = fileName.Substring(0, fileName.Length - 37);
	        try
	        {
		        // Throws when the trimmed name has no '.', since IndexOf returns -1 and Substring
		        // rejects it.
		        var indexOfPoint = actualFileName.IndexOf('.');
		        var baseFileName = actualFileName.Substring(0, indexOfPoint);
	        }
	        catch (Exception e)
	        {
		        throw new ArgumentOutOfRangeException("Could not get baseFileName. " + e.Message);
	        }

	        var fileObjectId = _apiCall.GetObjectData(formId, actualFileName, isFolderId).Id;
	        var resultingFilePath = _apiCall.DownloadFile(fileObjectId, desiredFileName, _containingZipPath);
	        var resultingFileName = Path.GetFileName(resultingFilePath);

	        // If DownloadFile added a "(n)" prefix, the recorded name becomes the stored name from
	        // "(" onward, so Filnamn and Lank match the file in the zip.
	        if (resultingFileName.Contains("(") && resultingFileName.Contains(")"))
	        {
		        var indexOfLeftParenthesis = resultingFileName.IndexOf("(");
		        desiredFileName = resultingFileName.Substring(indexOfLeftParenthesis);
	        }

	        return new Fil {Filnamn = desiredFileName, Lank = desiredFileName};
        }

        /// <summary>
        /// With no to-date the name ends "-tv.pdf", as in "P F-tv.pdf". Otherwise it reads "P
        /// F-T.pdf".
        /// </summary>
        private string GetDesiredFileName(string personalNumber, string fromDate, string toDate)
        {
	        if (string.IsNullOrEmpty(toDate))
	        {
		        return personalNumber + " " + fromDate + "-tv.pdf";
	        }
	        
	        return personalNumber + " " + fromDate + "-" + toDate + ".pdf";
        }
    }
}
