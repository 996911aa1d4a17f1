/*
 * Command-line entry point that renders one report into a file, either through Report over SOAP or
 * through ServerReportRenderer over URL access, and turns the outcome into exit code 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CYVIVEX.Interface.Module.SSRS;

namespace RenderReport
{
    // Renders one report through the SOAP execution service (soap) or URL access (url) into a file
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("usage: RenderReport.exe <soap|url> <server URL> <report path> <format> <target file> [name=value ...]");
                return 1;
            }
            // Each argument after the fifth splits at its first '=' only, so "Filter=a=b" gives
            // name "Filter" and value "a=b".
            var parameters = args.Skip(5).Select(arg => arg.Split(new[] { '=' }, 2)).Select(pair => new KeyValuePair<string, string>(pair[0], pair[1])).ToList();
            // Only the exact lower-case mode "soap" picks Report; any other mode, "SOAP" included,
            // takes the URL path, where the format name is matched to the enum ignoring case.
            bool rendered = args[0] == "soap"
                ? new Report(CredentialCache.DefaultNetworkCredentials, args[1], args[2]).Render(args[3], args[4], parameters)
                : new ServerReportRenderer(args[1], null).RenderDocument(args[2], parameters, args[4], (ServerReportRenderer.RenderFileType)Enum.Parse(typeof(ServerReportRenderer.RenderFileType), args[3], true));
            Console.WriteLine(rendered ? "Rendered " + args[2] + " to " + args[4] : "Rendering " + args[2] + " failed");
            return rendered ? 0 : 1;
        }
    }
}
