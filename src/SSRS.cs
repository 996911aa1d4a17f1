/*
 * Renders server-side reports to files and copies the output into stored documents, by one of two
 * routes. Report uses the SOAP execution service: it loads the report, sets parameters, renders,
 * and writes the returned bytes to a file. ServerReportRenderer instead sends a URL-access web
 * request with the parameters in the query string and reads the response body. Each class has an
 * overload that renders to a temp file and copies it into a DocumentClass's data storage, taking
 * the extension from the path SsrsUtils resolves. Failures caught inside their try blocks are
 * logged and become a false return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Web.Services.Protocols;
using CYVIVEX.Compiler;
using CYVIVEX.Document;
using CYVIVEX.Interface.Module.SSRS.ReportServices;
using CYVIVEX.Kernel;

namespace CYVIVEX.Interface.Module.SSRS
{
    // https://docs.microsoft.com/en-us/previous-versions/biztalk/sharepoint-2010/dd334310(v=sql.110)
    // https://www.codeproject.com/articles/1340181/using-ssrs-within-the-microsoft-reporting-service

    public class Report
    {
        /// <summary>
        /// Values are stored unchecked and read again on every Render call, so changing a property
        /// affects later renders.
        /// </summary>
        public Report(NetworkCredential credentials, string serverURL, string reportPath)
        {
            this.Credentials = credentials;
            this.ServerURL = serverURL;
            this.ReportPath = reportPath;
        }

        public NetworkCredential Credentials { get; set; }
        public string ServerURL { get; set; }
        public string ReportPath { get; set; }

        /// <summary>
        /// A new service proxy is built per call, so no execution session carries over between
        /// renders.
        /// </summary>
        public bool Render(string targetFormat, string targetFile, List<KeyValuePair<string, string>> parameters)
        {
            var rs = new ReportExecutionService();
            rs.Credentials = this.Credentials;

            rs.Url = this.ServerURL;
            // Timeout.Infinite makes the proxy wait without limit for long-running renders.
            rs.Timeout = Timeout.Infinite;

            byte[] result = null;
            string historyID = null;
            // This variable is passed in as the device info and is also the out target for the
            // response encoding, so it is overwritten by the call.
            string encoding = "<DeviceInfo><Toolbar>False</Toolbar></DeviceInfo>";
            ParameterValue[] ssrsParameters = null;
            string mimeType;
            string extension;
            Warning[] warnings;
            string[] streamIDs;
            ExecutionInfo execInfo;

            // With null parameters the array stays null and SetExecutionParameters is skipped. An
            // empty list still sends an empty array. For example, [("Year","2020")] becomes one
            // ParameterValue with Name "Year" and Value "2020".
            if (parameters != null)
            {
                ssrsParameters = new ParameterValue[parameters.Count];

                for (int i = 0; i < parameters.Count; i++)
                {
                    ssrsParameters[i] = new ParameterValue();
                    ssrsParameters[i].Name = parameters[i].Key;
                    ssrsParameters[i].Value = parameters[i].Value;
                }
            }

            // The header must exist before LoadReport. The server fills in its ExecutionID, and
            // the later calls on the same proxy send it back to address the same execution.
            rs.ExecutionHeaderValue = new ExecutionHeader();

            // A null history ID runs the live report rather than a snapshot. This call sits
            // outside the try, so its SoapException reaches the caller.
            execInfo = rs.LoadReport(ReportPath, historyID);
            if (ssrsParameters != null) {
                // Parameter values are interpreted under the "en-us" culture.
                rs.SetExecutionParameters(ssrsParameters, "en-us");
            }
            Debugger.Output(this, "SessionID: " + rs.ExecutionHeaderValue.ExecutionID);
            try
            {
                // Only SoapException is caught here. Any other exception from Render or
                // GetExecutionInfo propagates.
                result = rs.Render(targetFormat, encoding, out extension, out mimeType, out encoding, out warnings, out streamIDs);
                execInfo = rs.GetExecutionInfo();
                Debugger.Output(this, "Execution date and time: " + execInfo.ExecutionDateTime);
            }
            catch (SoapException e)
            {
                Debugger.Output(this, e.ToString());
                return false;
            }
            try
            {
                // The whole rendered byte array is written at once, with the buffer size set to
                // its length.
                FileStream stream = File.Create(targetFile, result.Length);
                Debugger.Output(this, "File created.");
                stream.Write(result, 0, result.Length);
                Debugger.Output(this, "Result written to the file.");
                stream.Close();
            }
            catch (Exception exception)
            {
                Debugger.Output(this, exception.ToString());
                return false;
            }
            return true;
        }
        

        /// <summary>
        /// The document's resolved path is used only as a non-empty gate and as the source of the
        /// extension. A document at "C:\docs\a.pdf" receives ".pdf" whatever targetFormat is. The
        /// conditions short-circuit, so an empty path skips rendering entirely.
        /// </summary>
        public bool Render(string targetFormat, DocumentClass targetDocument, List<KeyValuePair<string, string>> parameters)
        {
            string fileResult = Path.GetTempFileName();
            string reportSourceFile = SsrsUtils.GetFilePath(targetDocument);
            string reportTargetExtension = Path.GetExtension(reportSourceFile);

            bool rendered = !string.IsNullOrEmpty(reportSourceFile)
                && Render(targetFormat, fileResult, parameters)
                && targetDocument.Environment.FileSystem.CopyFile(fileResult, DocumentTypes.DATA, targetDocument.UID, reportTargetExtension, true);
            // GetTempFileName already created the file, so it is removed whether rendering or
            // copying succeeded or not.
            File.Delete(fileResult);
            return rendered;
        }
    }

    class SsrsUtils
    {
        /// <summary>
        /// Returns null for a null document. Otherwise it returns the local path for local
        /// documents and the full path for the rest.
        /// </summary>
        public static string GetFilePath(DocumentClass document)
        {
            string documentPath = null;

            if (document != null)
            {
                if (document.IsLocalDoc)
                {
                    documentPath = document.LocalFullPath;
                }
                else
                {
                    documentPath = document.FullPath;
                }

                if (!string.IsNullOrEmpty(documentPath) && document.Environment.FileSystem.Type == FileSystemTypes.AZURE)
                {
                    IFileSystem fsys = document.Environment.FileSystem;

                    if (fsys != null && fsys.Type == FileSystemTypes.AZURE)
                    {
                        Uri uriDocument = fsys.GetUri(documentPath);

                        // On an Azure file system, a path that isn't on local disk is replaced by
                        // the file system's absolute URI for it.
                        if (!File.Exists(documentPath))
                        {
                            documentPath = uriDocument.AbsoluteUri;
                        }
                    }
                }
            }

            return documentPath;
        }
    }
    
    public class ServerReportRenderer
    {
        /// <summary>
        /// Each member name is placed unchanged into the rs:Format query value when the request URL
        /// is built.
        /// </summary>
        public enum RenderFileType
        {
            PDF,
            TIFF,
            MHTML,
            WORDOPENXML,
            EXCELOPENXML,
            XML,
            CSV
        }

        public string ReportViewerUri
        {
            get;
            private set;
        }

        public ICredentials Credential
        {
            get;
            private set;
        }

        /// <summary>
        /// renderData stays null unless an OK response body is read completely. Every other outcome
        /// returns false.
        /// </summary>
        public bool RenderDocument(string reportPath, List<KeyValuePair<string, string>> parameters, out byte[] renderData, RenderFileType renderType = RenderFileType.PDF)
        {
            renderData = null;

            // Renderer could theoretically run into trouble with not a fully qualified path
            if (!reportPath.StartsWith("/"))
            {
                reportPath = "/" + reportPath;
            }
            // Build up the report's URL with all the URL parameters.
            string urlParameters = string.Empty;

            // The loop sits outside the try, so parameters must not be null. Keys and values are
            // percent-escaped. For example, report "Sales/Monthly" with Year=2020 yields
            // "{ReportViewerUri}?/Sales/Monthly&Year=2020&rs:Format=PDF".
            foreach (KeyValuePair<string, string> parameter in parameters)
            {
                urlParameters += "&" + Uri.EscapeDataString(parameter.Key) + "=" + Uri.EscapeDataString(parameter.Value);
            }
            WebRequest request = WebRequest.Create(string.Format("{0}?{1}{2}&rs:Format={3}", ReportViewerUri, reportPath, urlParameters, renderType));
            request.Credentials = Credential;

            try
            {
                // For posterity's sake, we could also set further settings for the URL here,
                // such as the injection of HTML headers into the response object.
                var response = request.GetResponse() as HttpWebResponse;
                // A non-OK status falls through to the final false without logging anything.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using (var responseStream = response.GetResponseStream())
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            responseStream.CopyTo(memoryStream);
                            renderData = memoryStream.ToArray();
                            return true;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The exception text goes both into the error message and into a separate
                // exception log entry.
                CYVIVEXKernel.LogError(-1, this, MethodBase.GetCurrentMethod(), string.Format("An error was encountered during rendering of a report. See details: {0}", exception));
                CYVIVEXKernel.LogException(-1, this, exception);
            }
            return false;
        }

        /// <summary>
        /// File.WriteAllBytes replaces any existing file at filePath. Errors during the write are
        /// logged like render errors.
        /// </summary>
        public bool RenderDocument(string reportPath, List<KeyValuePair<string, string>> parameters, string filePath, RenderFileType renderType = RenderFileType.PDF)
        {
            try
            {
                if (RenderDocument(reportPath, parameters, out byte[] renderData, renderType))
                {
                    File.WriteAllBytes(filePath, renderData);
                    return true;
                }
            }
            catch (Exception exception)
            {
                CYVIVEXKernel.LogError(-1, this, MethodBase.GetCurrentMethod(), string.Format("An error was encountered during rendering of a report and writing it to a file. See details: {0}", exception));
                CYVIVEXKernel.LogException(-1, this, exception);
            }
            return false;
        }

        /// <summary>
        /// Follows the same gate, temp-file and cleanup sequence as Report's document overload.
        /// Unlike that overload, CopyFile is called without the explicit overwrite argument.
        /// </summary>
        public bool RenderDocument(string reportPath, List<KeyValuePair<string, string>> parameters, DocumentClass document, RenderFileType renderType = RenderFileType.PDF)
        {
            string fileResult = Path.GetTempFileName();
            string reportSourceFile = SsrsUtils.GetFilePath(document);
            string reportTargetExtension = Path.GetExtension(reportSourceFile);

            bool rendered = !string.IsNullOrEmpty(reportSourceFile)
                && RenderDocument(reportPath, parameters, fileResult, renderType)
                && document.Environment.FileSystem.CopyFile(fileResult, DocumentTypes.DATA, document.UID, reportTargetExtension);
            File.Delete(fileResult);
            return rendered;
        }

        public ServerReportRenderer(string reportViewerUri, ICredentials credential)
        {
            this.ReportViewerUri = reportViewerUri;
            // A null credential falls back to the default credentials of the current security
            // context.
            this.Credential = credential ?? CredentialCache.DefaultCredentials;
        }
    }



}
