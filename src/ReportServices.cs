/*
 * Client proxy for the report server's execution web service, where each method passes its
 * arguments to SoapHttpClientProtocol.Invoke and casts the returned object array. LoadReport reads
 * the execution header out of the server's response into ExecutionHeaderValue, and every other
 * call sends that field back as a request header. A single proxy instance therefore carries one
 * execution, and LoadReport has to be called before the other methods.
 */
using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace CYVIVEX.Interface.Module.SSRS.ReportServices
{
    // Client proxy of the report server's execution web service (ReportExecution2005), with the members SSRS.cs calls
    [WebServiceBinding(Name = "ReportExecutionServiceSoap", Namespace = Ns)]
    public class ReportExecutionService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Both the binding namespace and each method's SOAP action are built from this constant.
        /// </summary>
        public const string Ns = "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices";

        /// <summary>
        /// Starts null; filled from LoadReport's response header and sent with each later request.
        /// </summary>
        public ExecutionHeader ExecutionHeaderValue;

        [SoapHeader("ExecutionHeaderValue", Direction = SoapHeaderDirection.Out)]
        [SoapDocumentMethod(Ns + "/LoadReport")]
        [return: XmlElement("executionInfo")]
        public ExecutionInfo LoadReport(string Report, string HistoryID)
        {
            return (ExecutionInfo)Invoke("LoadReport", new object[] { Report, HistoryID })[0];
        }

        [SoapHeader("ExecutionHeaderValue")]
        [SoapDocumentMethod(Ns + "/SetExecutionParameters")]
        [return: XmlElement("executionInfo")]
        public ExecutionInfo SetExecutionParameters(ParameterValue[] Parameters, string ParameterLanguage)
        {
            return (ExecutionInfo)Invoke("SetExecutionParameters", new object[] { Parameters, ParameterLanguage })[0];
        }

        [SoapHeader("ExecutionHeaderValue")]
        [SoapDocumentMethod(Ns + "/Render")]
        [return: XmlElement("Result")]
        public byte[] Render(string Format, string DeviceInfo, out string Extension, out string MimeType, out string Encoding, out Warning[] Warnings, out string[] StreamIds)
        {
            // Invoke returns the return value first, then the out parameters in declaration order,
            // so index 0 holds the rendered bytes and indexes 1 to 5 fill Extension through
            // StreamIds.
            object[] results = Invoke("Render", new object[] { Format, DeviceInfo });
            Extension = (string)results[1];
            MimeType = (string)results[2];
            Encoding = (string)results[3];
            Warnings = (Warning[])results[4];
            StreamIds = (string[])results[5];
            return (byte[])results[0];
        }

        [SoapHeader("ExecutionHeaderValue")]
        [SoapDocumentMethod(Ns + "/GetExecutionInfo")]
        [return: XmlElement("executionInfo")]
        public ExecutionInfo GetExecutionInfo()
        {
            // The request has no body arguments and carries only the execution header.
            return (ExecutionInfo)Invoke("GetExecutionInfo", new object[0])[0];
        }
    }

    public class ExecutionHeader : SoapHeader
    {
        public string ExecutionID { get; set; }
    }

    public class ExecutionInfo
    {
        /// <summary>
        /// Only the execution time is mapped; XmlSerializer skips any other elements in the
        /// response.
        /// </summary>
        public DateTime ExecutionDateTime { get; set; }
    }

    public class ParameterValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class Warning
    {
    }
}
