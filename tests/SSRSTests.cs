/*
 * xUnit tests that run both rendering paths against a local Python server process, which
 * IClassFixture starts once and shares across the class. They check output files, byte arrays and
 * false results for failures. The expected content is the report path followed by each parameter
 * as a name=value line, so a match shows that the path and the parameters reached the server. The
 * document tests build a DocumentClass on a fresh temporary root and check that the temp folder's
 * file count is the same afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using CYVIVEX.Document;
using CYVIVEX.Kernel;
using Xunit;

namespace CYVIVEX.Interface.Module.SSRS.Tests
{
    // Starts stubs/ssrs_server.py, the stand-in report server, on a free loopback port
    public class StubServer : IDisposable
    {
        readonly Process process;

        public StubServer()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output directory to the first folder that holds the script, which
            // then becomes the script's working directory.
            while (!File.Exists(Path.Combine(dir, "stubs/ssrs_server.py")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            this.process = Process.Start(new ProcessStartInfo("python3", "stubs/ssrs_server.py 0") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the script writes its first output line, which is taken as the port
            // number.
            this.Url = "http://127.0.0.1:" + this.process.StandardOutput.ReadLine();
        }

        public string Url { get; private set; }

        public void Dispose()
        {
            // Ends the script process when the fixture is disposed after the class's tests.
            this.process.Kill();
        }
    }

    public class SSRSTests : IClassFixture<StubServer>
    {
        /// <summary>
        /// Region's ampersand and space have to arrive unchanged for the rendered output to match
        /// this text.
        /// </summary>
        const string Rendering = "/Sales/Monthly\nYear=2026\nRegion=North & East\n";
        static readonly List<KeyValuePair<string, string>> Parameters = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("Year", "2026"),
            new KeyValuePair<string, string>("Region", "North & East")
        };
        readonly StubServer server;

        public SSRSTests(StubServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// Each call builds a new Report pointed at the execution endpoint under the fixture's URL.
        /// </summary>
        Report SoapReport(string reportPath) => new Report(CredentialCache.DefaultNetworkCredentials, server.Url + "/ReportServer/ReportExecution2005.asmx", reportPath);

        static DocumentClass Document(out string root)
        {
            root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // With UID "42", the tests expect files named 42.pdf when rendering from LocalFullPath
            // "reports/local.pdf" and 42.doc from FullPath "reports/remote.doc".
            return new DocumentClass { UID = "42", Environment = new EnvironmentClass(new LocalFileSystem(root)), FullPath = "reports/remote.doc" };
        }

        /// <summary>
        /// Counts files directly in the temp folder, so a before and after comparison shows that no
        /// temporary file is left behind.
        /// </summary>
        static int TempFiles() => Directory.GetFiles(Path.GetTempPath()).Length;

        [Fact]
        public void ReportRendersToFileOverSoap()
        {
            string file = Path.GetTempFileName();
            Assert.True(SoapReport("/Sales/Monthly").Render("PDF", file, Parameters));
            Assert.Equal(Rendering, File.ReadAllText(file));
            // An unknown format has to return false rather than throw.
            Assert.False(SoapReport("/Sales/Monthly").Render("NOSUCHFORMAT", file, Parameters));
        }

        [Fact]
        public void ReportRendersIntoDocumentAndOverwrites()
        {
            int tempFiles = TempFiles();
            DocumentClass document = Document(out string root);
            document.IsLocalDoc = true;
            document.LocalFullPath = "reports/local.pdf";
            string target = Path.Combine(root, "DATA", "42.pdf");
            Assert.True(SoapReport("/Sales/Weekly").Render("PDF", document, Parameters));
            Assert.StartsWith("/Sales/Weekly\n", File.ReadAllText(target));
            // Rendering another report into the same document has to replace 42.pdf, unlike the
            // renderer test further down.
            Assert.True(SoapReport("/Sales/Monthly").Render("PDF", document, Parameters));
            Assert.Equal(Rendering, File.ReadAllText(target));
            document.LocalFullPath = null;
            // With IsLocalDoc still true but LocalFullPath cleared, rendering is expected to fail.
            Assert.False(SoapReport("/Sales/Monthly").Render("PDF", document, Parameters));
            Assert.Equal(tempFiles, TempFiles());
        }

        [Fact]
        public void RendererRendersToBytesAndFileOverUrl()
        {
            var renderer = new ServerReportRenderer(server.Url + "/ReportServer", null);
            // The path here has no leading slash, yet the expected content still begins with
            // "/Sales/Monthly".
            Assert.True(renderer.RenderDocument("Sales/Monthly", Parameters, out byte[] data, ServerReportRenderer.RenderFileType.CSV));
            Assert.Equal(Rendering, Encoding.UTF8.GetString(data));
            string file = Path.GetTempFileName();
            Assert.True(renderer.RenderDocument("Sales/Monthly", Parameters, file));
            Assert.Equal(Rendering, File.ReadAllText(file));
            // Port 1 on loopback is expected to refuse the connection, so the byte overload has to
            // return false.
            var unreachable = new ServerReportRenderer("http://127.0.0.1:1/ReportServer", null);
            Assert.False(unreachable.RenderDocument("Sales/Monthly", Parameters, out data));
        }

        [Fact]
        public void RendererRendersIntoDocumentWithoutOverwrite()
        {
            int tempFiles = TempFiles();
            DocumentClass document = Document(out string root);
            var renderer = new ServerReportRenderer(server.Url + "/ReportServer", null);
            Assert.True(renderer.RenderDocument("/Sales/Monthly", Parameters, document));
            Assert.Equal(Rendering, File.ReadAllText(Path.Combine(root, "DATA", "42.doc")));
            // A second render has to return false because 42.doc already exists and is not
            // overwritten.
            Assert.False(renderer.RenderDocument("/Sales/Monthly", Parameters, document));
            Assert.Equal(tempFiles, TempFiles());
        }
    }
}
