/*
 * Tests a loopback diagnostic HTTP server and two ReportExporter request handlers against fake
 * Revit objects. The server test picks a free port and publishes it, along with a token, through
 * environment variables before DiagServer.Start. Request then sends raw HTTP from a background
 * task while the test thread raises pending external events, as Revit's own loop would. Start and
 * Stop bracket the requests in try/finally so the listener does not outlive the test. The other
 * two tests call ReportExporter directly with hand-built JSON and check the counts in its answer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ApartmentBuckets;
using ApartmentValidation;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Localization;
using Xunit;

namespace IdsIfcValidator.Tests.Diagnostics
{
    public class DiagServerTests
    {
        /// <summary>Sends one request and, while waiting, raises the pending external events as Revit would.</summary>
        private static string Request(int port, string token, UIApplication app)
        {
            // The socket work runs on a pool thread so the calling thread stays free to raise
            // external events while the reply is outstanding.
            Task<string> reply = Task.Run(() =>
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    // The 10 s read timeout keeps ReadToEnd from waiting forever if the server
                    // holds the connection open without answering.
                    client.ReceiveTimeout = 10000;
                    NetworkStream stream = client.GetStream();
                    // A minimal HTTP/1.1 request has a request line, the header named by
                    // Messages.AuthHeader carrying the token, and the blank line that ends the
                    // headers.
                    byte[] request = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\n" + Messages.AuthHeader + ": " + token + "\r\n\r\n");
                    stream.Write(request, 0, request.Length);
                    // ReadToEnd returns only when the server closes the connection, so the whole
                    // reply, status line and body, arrives as one string.
                    return new StreamReader(stream).ReadToEnd();
                }
            });
            DateTime deadline = DateTime.UtcNow.AddSeconds(20);
            // Each 20 ms miss raises the pending events once more, and the deadline turns a server
            // that never answers into a failed assertion after 20 s instead of a hung test.
            while (!reply.Wait(20))
            {
                ExternalEvent.RaisePending(app);
                Assert.True(DateTime.UtcNow < deadline, "no reply within 20 s");
            }
            return reply.Result;
        }

        [Fact]
        public void AnswersFromTheDocumentOnLoopbackAndRefusesAWrongToken()
        {
            // Binding port 0 lets the OS choose a free loopback port, and stopping the probe at
            // once leaves that number for DiagServer to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Both variables are set before Start, so the server started below sees this token and
            // port.
            Environment.SetEnvironmentVariable(Messages.DiagTokenVariable, "token-for-tests");
            Environment.SetEnvironmentVariable(Messages.DiagPortVariable, port.ToString(CultureInfo.InvariantCulture));
            var app = new UIApplication(new Document { Title = "Zones model" });

            DiagServer.Start();
            try
            {
                string answer = Request(port, "token-for-tests", app);
                Assert.StartsWith(Messages.HttpLinePrefix + "200" + Messages.HttpStatusOk, answer);
                // The body must carry the document title under the key from Messages.adL(), which
                // shows the answer is read from the live document.
                Assert.Contains(Messages.adL() + "\":" + Messages.JsonQuote + "Zones model", answer);

                string refused = Request(port, "wrong-token", app);
                // A wrong token gets a 403 with the unauthorized error text and none of the
                // document data.
                Assert.StartsWith(Messages.HttpLinePrefix + "403", refused);
                Assert.Contains(Messages.ErrorUnauthorized, refused);
                Assert.DoesNotContain("Zones model", refused);
            }
            finally
            {
                DiagServer.Stop();
            }
        }

        [Fact]
        public void QueryWithOnlyAnUpperHeightLeavesOutElementsAboveIt()
        {
            var doc = new Document();
            Wall low = doc.Add(new Wall { BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(1, 1, 10) } });
            Wall high = doc.Add(new Wall { BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 30), Max = new XYZ(1, 1, 40) } });
            // The low wall spans heights 0 to 10 and the high wall 30 to 40. The value 5 is sent
            // under the Messages.ads() key as the only height bound.
            string json = "{\"" + Messages.adQ() + "\":[" + ElementIdConverter.ToLong(low.Id).ToString(CultureInfo.InvariantCulture) + ","
                + ElementIdConverter.ToLong(high.Id).ToString(CultureInfo.InvariantCulture) + "],\"" + Messages.ads() + "\":5}";

            string answer = ReportExporter.QueryElements(new UIApplication(doc), json);
            // Only the low wall starts below 5, because the high wall's minimum of 30 is above it,
            // so the count under Messages.adt() is 1.
            Assert.Contains(Messages.adt() + "\":1", answer);
        }

        [Fact]
        public void SetParameterWritesOnlyWithItsApplyFlag()
        {
            var doc = new Document();
            doc.ActiveView = doc.Add(new ViewPlan { Name = "L1" });
            Wall wall = doc.Add(new Wall());
            wall.AddParameter("Mark", "old");
            var app = new UIApplication(doc);
            // Builds the same request twice: parameter name, new value and the wall's id,
            // differing only in the boolean under Messages.aeh().
            Func<bool, string> json = apply => "{\"" + Messages.aeG() + "\":\"Mark\",\"" + Messages.aeH() + "\":\"new\",\"" + Messages.adQ() + "\":["
                + ElementIdConverter.ToLong(wall.Id).ToString(CultureInfo.InvariantCulture) + "],\"" + Messages.aeh() + "\":" + (apply ? "true" : "false") + "}";

            // With the flag false the call only previews. The value stays "old" and the count
            // under Messages.aei() reports the one element.
            string preview = ReportExporter.SetParameterOnElements(app, json(false));
            Assert.Equal("old", wall.LookupParameter("Mark").AsString());
            Assert.Contains(Messages.aei() + "\":1", preview);

            // With the flag true the value is written and counted under Messages.aem().
            string applied = ReportExporter.SetParameterOnElements(app, json(true));
            Assert.Equal("new", wall.LookupParameter("Mark").AsString());
            Assert.Contains(Messages.aem() + "\":1", applied);
        }
    }
}
