/*
 * Exercises clsCommon against a loopback HTTP server and temporary files. The server starts once
 * through a static field: app.exe gets a fixed Last-Modified time and a five-byte body, and
 * /text.txt gets raw euc-kr bytes with no charset. Config builds settings XML that points at that
 * server and at a port with nothing listening. Tests set the static configXml and _logFile before
 * calling the instance methods that read them, and they depend on xUnit running the tests of one
 * class one at a time.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace solverel.Tests
{
    // clsCommon.configXml and clsCommon._logFile are static: every test that sets them stays in this class.
    public class clsCommonTests
    {
        static readonly byte[] Hangul = { 0xC7, 0xD1, 0xB1, 0xDB }; // "한글" in euc-kr
        static readonly DateTime ServerTime = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        /// <summary>
        /// Static initializers run in declaration order, so Hangul and ServerTime are already set
        /// before the server can serve them.
        /// </summary>
        static readonly string Server = StartServer();
        /// <summary>
        /// Port 1 on loopback normally has no listener, so gone.exe requests fail and reach the
        /// error results.
        /// </summary>
        const string Unreachable = "http://127.0.0.1:1/app.exe";

        readonly clsCommon common = new clsCommon();
        /// <summary>
        /// Each test instance gets a new folder name that does not exist yet; Config uses it as
        /// exeDownPath.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        // A static HTTP server on 127.0.0.1: app.exe with Last-Modified and Content-Length,
        // text.txt as euc-kr bytes with no charset.
        static string StartServer()
        {
            // Binding to port 0 lets the system pick a free port. The listener is stopped right
            // away so that HttpListener can take that port as its prefix.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    // GetContext blocks until a request arrives; the background thread loops for
                    // ever and ends with the test process.
                    HttpListenerContext ctx = listener.GetContext();
                    HttpListenerResponse resp = ctx.Response;
                    byte[] body = Encoding.ASCII.GetBytes("12345");
                    if (ctx.Request.Url.AbsolutePath == "/text.txt")
                    {
                        // The body is a space and CRLF, then the Hangul bytes, then CRLF, with no
                        // charset in Content-Type. The expected result therefore shows that
                        // fileDownLoadToString decodes as euc-kr on its own and trims the
                        // whitespace around the text.
                        body = new byte[] { 0x20, 0x0D, 0x0A }.Concat(Hangul).Concat(new byte[] { 0x0D, 0x0A }).ToArray();
                        resp.ContentType = "text/plain";
                    }
                    else
                        resp.Headers.Add("Last-Modified", ServerTime.ToString("R"));
                    // ContentLength64 sends Content-Length, which getServerFileSize reports as 5
                    // for app.exe.
                    resp.ContentLength64 = body.Length;
                    resp.OutputStream.Write(body, 0, body.Length);
                    resp.Close();
                }
            }) { IsBackground = true }.Start();
            return prefix;
        }

        string Config(string site)
        {
            // Values are concatenated without escaping, so site and dir must not contain quotes,
            // ampersands or angle brackets.
            return "<configuration><appSettings><add key=\"SITE\" value=\"" + site + "\"/>"
                + "<add key=\"exeDownPath\" value=\"" + dir + "\"/></appSettings><updateitems>"
                + "<updateitem filename=\"app.exe\" value=\"" + Server + "app.exe\"/>"
                + "<updateitem filename=\"gone.exe\" value=\"" + Unreachable + "\"/></updateitems></configuration>";
        }

        [Fact]
        public void GetConfigReadsANestedAddAndIsEmptyWithoutIt()
        {
            // An empty configXml gives an empty setting rather than an exception.
            clsCommon.configXml = "";
            Assert.Equal("", common.getConfig("SITE"));
            clsCommon.configXml = Config("TEST");
            Assert.Equal("TEST", common.getConfig("SITE"));
            Assert.Equal("", common.getConfig("missing"));
        }

        [Fact]
        public void GetUpdateItemReturnsItsUrl()
        {
            clsCommon.configXml = Config("TEST");
            Assert.Equal(Server + "app.exe", common.getUpdateItem("app.exe"));
            Assert.Equal("", common.getUpdateItem("missing.exe"));
        }

        [Fact]
        public void MetaXmlGivesTheElementsTextAndIsPanWhetherItExists()
        {
            string meta = "<meta><info><version>1.2</version></info></meta>";
            Assert.Equal("1.2", common.getMetaXml("version", meta));
            Assert.Equal("", common.getMetaXml("notice", meta));
            Assert.True(common.isPan("version", meta));
            Assert.False(common.isPan("notice", meta));
        }

        [Fact]
        public void FilesAreReadInTheirEncodingAndMissingOnesAreEmpty()
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, Hangul);
            Assert.Equal("한글", common.readFile(file, Encoding.GetEncoding("euc-kr")));
            // The content is plain ASCII, so the check does not depend on which encoding
            // getXmlFromFile reads with.
            File.WriteAllText(file, "<a>b</a>", Encoding.Default);
            Assert.Equal("<a>b</a>", common.getXmlFromFile(file));
            File.Delete(file);
            // Once the file is deleted, both readers return an empty string instead of throwing.
            Assert.Equal("", common.getXmlFromFile(file));
            Assert.Equal("", common.readFile(file, Encoding.UTF8));
        }

        [Fact]
        public void FileDownLoadToStringDecodesEucKrAndTrims()
        {
            Assert.Equal("한글", common.fileDownLoadToString(Server + "text.txt"));
        }

        [Fact]
        public void CreatePathMakesTheSettingsFolderAndFailsWithoutTheSetting()
        {
            clsCommon.configXml = Config("TEST");
            Assert.True(common.createPath("exeDownPath"));
            Assert.True(Directory.Exists(dir));
            Directory.Delete(dir);
            // A key with no setting gives false and creates no folder.
            Assert.False(common.createPath("missing"));
        }

        [Fact]
        public void AddUpdateCollectionListsMissingOrChangedCopiesOnce()
        {
            clsCommon.configXml = Config("TEST");
            string local = dir + "\\" + "app.exe"; // clsCommon joins with "\\", as on Windows
            NameValueCollection list = new NameValueCollection();
            Assert.True(common.addUpdateCollection(list, "app.exe"));
            // With no local copy the file is listed, and its value is the server's Last-Modified
            // time converted to local time in the default ToString format.
            Assert.Equal(ServerTime.ToLocalTime().ToString(), list["app.exe"]);

            File.WriteAllText(local, "12345");
            // A local write time equal to the server's time counts as current, so nothing is
            // listed.
            File.SetLastWriteTimeUtc(local, ServerTime);
            list = new NameValueCollection();
            Assert.False(common.addUpdateCollection(list, "app.exe"));
            Assert.Empty(list);

            // A copy one day older is stale and gets listed. The second call on the same list
            // returns false and adds no duplicate, so the key keeps one value.
            File.SetLastWriteTimeUtc(local, ServerTime.AddDays(-1));
            Assert.True(common.addUpdateCollection(list, "app.exe"));
            Assert.False(common.addUpdateCollection(list, "app.exe"));
            Assert.Single(list.GetValues("app.exe"));

            // An unreachable URL is never listed.
            Assert.False(common.addUpdateCollection(new NameValueCollection(), "gone.exe"));
            File.Delete(local);
        }

        [Fact]
        public void GetServerFileSizeIsTheContentLengthOr100ForCgbestOr0()
        {
            clsCommon.configXml = Config("TEST");
            Assert.Equal(5, common.getServerFileSize("app.exe"));
            // For the unreachable file the size is 0 while SITE is TEST, and 100 once SITE is
            // CGBEST.
            Assert.Equal(0, common.getServerFileSize("gone.exe"));
            clsCommon.configXml = Config("CGBEST");
            Assert.Equal(100, common.getServerFileSize("gone.exe"));
        }

        // Shows a real message box (run under Xvfb) and answers it from a timer in its own message loop.
        bool Answer(DialogResult answer)
        {
            // The timer ticks inside the modal loop that oMsg runs, after 300 ms. It stops itself
            // so that it answers only once, then sets DialogResult on the first open form, which
            // closes it with that answer.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 })
            {
                timer.Tick += (s, e) => { timer.Stop(); Application.OpenForms[0].DialogResult = answer; };
                timer.Start();
                return common.oMsg("update?", "solverel");
            }
        }

        [Fact]
        public void OMsgIsTrueForOkAndFalseForCancel()
        {
            Assert.True(Answer(DialogResult.OK));
            Assert.False(Answer(DialogResult.Cancel));
        }

        [Fact]
        public void LogWriteAppendsAStampedLineAndSwallowsErrors()
        {
            // GetTempFileName creates an empty file, so all four lines come from the two calls.
            // Each call writes a line stamped with the time and then a rule of 59 equals signs.
            clsCommon._logFile = Path.GetTempFileName();
            clsCommon.LogWrite("one");
            clsCommon.LogWrite("two");
            string[] lines = File.ReadAllLines(clsCommon._logFile);
            Assert.Equal(4, lines.Length);
            Assert.Matches(@"^\[\d{1,2}:\d{1,2}:\d{1,2}\] two$", lines[2]);
            Assert.Equal(new string('=', 59), lines[3]);
            File.Delete(clsCommon._logFile);
            // The folder does not exist, so the write fails. The test passes only if LogWrite lets
            // no exception escape.
            clsCommon._logFile = dir + "/no/such/folder/log.txt";
            clsCommon.LogWrite("lost");
        }

        [Fact]
        public void GetMyIpIsThisMachinesLastIpv4Address()
        {
            // The expected value is the last IPv4 address that the host name resolves to, or an
            // empty string when there is none.
            IPAddress last = Dns.GetHostEntry(Dns.GetHostName()).AddressList.LastOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            Assert.Equal(last == null ? "" : last.ToString(), clsCommon.getMyIp());
        }
    }
}
