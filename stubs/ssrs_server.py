# Stand-in for the SQL Server Reporting Services report server: the execution web service (SOAP) and URL access.
# No report layouts: a rendering is the report path, then a name=value line for each parameter, as UTF-8 text.
# Usage: python3 stubs/ssrs_server.py PORT (serves on 127.0.0.1 until stopped, printing the port)
import base64, sys, uuid, urllib.parse, xml.etree.ElementTree as ET
from xml.sax.saxutils import escape
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

NS = "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices"
SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
FORMATS = {"PDF": ("pdf", "application/pdf"), "TIFF": ("tif", "image/tiff"), "MHTML": ("mhtml", "message/rfc822"),
           "WORDOPENXML": ("docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document"),
           "EXCELOPENXML": ("xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"),
           "XML": ("xml", "text/xml"), "CSV": ("csv", "text/csv")}
executions = {}


def render(path, parameters):
    return "".join(line + "\n" for line in [path] + ["%s=%s" % p for p in parameters]).encode()


def tag(name, text):
    return "<%s>%s</%s>" % (name, text, name)


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, kind):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        query = [urllib.parse.unquote(part) for part in urllib.parse.urlsplit(self.path).query.split("&")]
        pairs = [part.partition("=")[::2] for part in query[1:]]
        format = dict(pairs).get("rs:Format", "").upper()
        if format not in FORMATS:
            return self.answer(400, b"unknown format", "text/plain")
        self.answer(200, render(query[0], [p for p in pairs if not p[0].startswith("rs:")]), FORMATS[format][1])

    def do_POST(self):
        envelope = ET.fromstring(self.rfile.read(int(self.headers["Content-Length"])))
        action = self.headers.get("SOAPAction", "").strip('"').rsplit("/", 1)[-1]
        request = envelope.find("{%s}Body/{%s}%s" % (SOAP, NS, action))
        get = lambda name: request.findtext("{%s}%s" % (NS, name))
        header = ""
        if action == "LoadReport":
            id = str(uuid.uuid4())
            executions[id] = {"path": get("Report"), "parameters": [], "time": datetime.now().isoformat()}
            header = '<ExecutionHeader xmlns="%s">%s</ExecutionHeader>' % (NS, tag("ExecutionID", id))
        else:
            id = envelope.findtext("{%s}Header/{%s}ExecutionHeader/{%s}ExecutionID" % (SOAP, NS, NS))
            if id not in executions:
                return self.fault("unknown execution: %s" % id)
        execution = executions[id]
        result = tag("executionInfo", tag("ExecutionDateTime", execution["time"]))
        if action == "SetExecutionParameters":
            execution["parameters"] = [(p.findtext("{%s}Name" % NS), p.findtext("{%s}Value" % NS))
                                       for p in request.iter("{%s}ParameterValue" % NS)]
        elif action == "Render":
            format = get("Format").upper()
            if format not in FORMATS:
                return self.fault("unknown format: %s" % get("Format"))
            data = base64.b64encode(render(execution["path"], execution["parameters"])).decode()
            result = tag("Result", data) + tag("Extension", FORMATS[format][0]) + tag("MimeType", FORMATS[format][1])
        self.soap(200, header, '<%sResponse xmlns="%s">%s</%sResponse>' % (action, NS, result, action))

    def fault(self, message):
        self.soap(500, "", tag("soap:Fault", tag("faultcode", "soap:Server") + tag("faultstring", escape(message))))

    def soap(self, status, header, body):
        text = '<soap:Envelope xmlns:soap="%s"><soap:Header>%s</soap:Header>%s</soap:Envelope>'
        self.answer(status, (text % (SOAP, header, tag("soap:Body", body))).encode(), "text/xml; charset=utf-8")


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
print(server.server_address[1], flush=True)  # the port; PORT 0 takes a free one
server.serve_forever()
