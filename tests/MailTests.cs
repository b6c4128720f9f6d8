/*
 * Tests the Mail API against local SMTP servers, checking return codes of 1 or -1, GetLastError,
 * and what the server actually received. Each test instance starts its own netDumbster server and
 * disposes of it, so the inbox and its count start empty for every test. Helpers write temporary
 * files, find a loopback port with nothing listening, pump the WinForms message loop until a
 * background send ends, and run aiosmtpd for the message netDumbster cannot accept. The tests
 * cover composing, HTML bodies with images, error reasons, background sends, the progress window,
 * cancelling and Clear.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using CSharp_Mail;
using netDumbster.smtp;
using Xunit;

namespace CSharp_Mail.Tests
{
    public class MailTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets a fresh server on its
        /// own port.
        /// </summary>
        private readonly SimpleSmtpServer server = SimpleSmtpServer.Start();

        public void Dispose()
        {
            this.server.Dispose();
        }

        private int Port
        {
            // The port is the one the server picked when it started; the tests never fix one.
            get { return this.server.Configuration.Port; }
        }

        private static string TempFile(string name, string content)
        {
            // A new GUID directory for each call lets the file keep its exact name, which the
            // "filename=report.txt" check relies on, without clashing with earlier runs.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        // A port on 127.0.0.1 where nothing listens.
        private static int ClosedPort()
        {
            // Port 0 makes the system pick a free port; stopping the listener right away leaves
            // that port with nothing listening, so connections to it are refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Waits at most 5 seconds, running the message loop, for the background send to end.
        private static void WaitSent(Mail mail)
        {
            DateTime end = DateTime.Now.AddSeconds(5);
            while (!mail.isSent() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // The assertion comes after the loop, so a send that never ends fails the test after 5
            // seconds instead of hanging it.
            Assert.True(mail.isSent(), "the background send did not end");
        }

        // Sends the mail now through Debian's aiosmtpd and returns what it printed: netDumbster refuses a mail
        // whose attachment has no Content-ID, and Mono writes none.
        private static string SendToAiosmtpd(Mail mail)
        {
            int port = ClosedPort();
            // -u turns off Python's output buffering, so what the server printed is still in the
            // pipe when the process is killed.
            ProcessStartInfo start = new ProcessStartInfo("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:" + port);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            Process smtpd = Process.Start(start);
            try
            {
                DateTime end = DateTime.Now.AddSeconds(5);
                // Polls with a TCP connection every 50 ms until the server accepts one; after 5
                // seconds the SocketException is rethrown.
                while (true)
                {
                    try { new TcpClient("127.0.0.1", port).Close(); break; }
                    catch (SocketException) { if (DateTime.Now > end) throw; Thread.Sleep(50); }
                }
                Assert.True(1 == mail.Send("127.0.0.1", port, "", "", false, false, false), mail.GetLastError());
            }
            finally
            {
                // Killing the server closes its output pipe, which lets ReadToEnd below return;
                // removing "\r" lets callers split the headers at "\n\n".
                smtpd.Kill();
            }
            return smtpd.StandardOutput.ReadToEnd().Replace("\r", "");
        }

        private static Mail SimpleMail(string subject)
        {
            // Builds a minimal complete message, asserting that every setter returns 1.
            Mail mail = new Mail();
            Assert.Equal(1, mail.AddTo("to@example.org"));
            Assert.Equal(1, mail.setFrom("from@example.org"));
            Assert.Equal(1, mail.setSubject(subject));
            Assert.Equal(1, mail.setBody("<p>" + subject + "</p>"));
            mail.validBody();
            return mail;
        }

        [Fact]
        public void ComposeAndSendNow()
        {
            Mail mail = new Mail();
            Assert.Equal(1, mail.AddTo("one@example.org"));
            Assert.Equal(1, mail.AddTo("two@example.org"));
            Assert.Equal(1, mail.AddCC("copy@example.org"));
            Assert.Equal(1, mail.AddBCC("hidden@example.org"));
            Assert.Equal(1, mail.setFrom("from@example.org"));
            Assert.Equal(1, mail.setSender("sender@example.org"));
            Assert.Equal(1, mail.setSubject("Report"));
            Assert.Equal(1, mail.askReceived());
            Assert.Equal(1, mail.setBody("<p>Hello</p>"));
            mail.validBody();
            Assert.Equal(1, mail.AddAttachment(TempFile("report.txt", "figures")));

            string got = SendToAiosmtpd(mail);

            // Exactly one message must reach the server.
            Assert.Single(Regex.Matches(got, "MESSAGE FOLLOWS"));
            // The headers are everything before the first blank line.
            string headers = got.Substring(0, got.IndexOf("\n\n"));
            Assert.Contains("From: from@example.org", headers);
            Assert.Contains("Sender: sender@example.org", headers);
            Assert.Matches("To: .*one@example.org.*two@example.org", headers);
            Assert.Contains("Cc: copy@example.org", headers);
            Assert.Contains("Subject: Report", headers);
            // askReceived puts the From address in this header.
            Assert.Contains("Disposition-Notification-To: from@example.org", headers);
            // The BCC recipient must not appear in any header.
            Assert.DoesNotContain("hidden@example.org", headers);
            Assert.Contains("filename=report.txt", got);
        }

        [Fact]
        public void HtmlBodyWithImage()
        {
            Mail mail = new Mail();
            mail.AddTo("to@example.org");
            mail.setFrom("from@example.org");
            // The body is set before the image, since an image added with no body yet gets -1.
            Assert.Equal(1, mail.setBody("<p>Logo <img src=\"cid:logo\"></p>"));
            Assert.Equal(1, mail.AddImageBody(TempFile("logo.png", "png"), "logo"));
            mail.validBody();

            Assert.True(1 == mail.Send("127.0.0.1", this.Port, "", "", false, false, false), mail.GetLastError());

            SmtpMessage got = this.server.ReceivedEmail[0];
            Assert.Contains("Content-Type: text/html", got.Data);
            Assert.Contains("cid:logo", got.Data);
        }

        [Fact]
        public void ErrorsReturnMinusOneWithTheReason()
        {
            Mail mail = new Mail();
            // askReceived fails here because no From address has been set yet.
            Assert.Equal(-1, mail.askReceived());
            foreach (Func<string, int> add in new Func<string, int>[] { mail.AddTo, mail.AddCC, mail.AddBCC, mail.setFrom, mail.setSender })
            {
                // Clear also resets the last error, so the NotEmpty check proves this failing add
                // set it.
                mail.Clear();
                Assert.Equal(-1, add("not an address"));
                Assert.NotEmpty(mail.GetLastError());
            }

            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            Assert.Equal(-1, mail.AddAttachment(missing));
            // Fails because the body has not been set yet, even though the file exists.
            Assert.Equal(-1, mail.AddImageBody(TempFile("early.png", "png"), "early"));
            mail.setBody("<p>x</p>");
            Assert.Equal(-1, mail.AddImageBody(missing, "missing"));

            mail = SimpleMail("closed");
            Assert.Equal(-1, mail.Send("127.0.0.1", ClosedPort(), "", "", false, false, false));
            Assert.NotEmpty(mail.GetLastError());

            mail = SimpleMail("ssl");
            // TLS against the plain netDumbster server fails, and nothing is delivered.
            Assert.Equal(-1, mail.Send("127.0.0.1", this.Port, "", "", true, false, false));
            Assert.Equal(0, this.server.ReceivedEmailCount);
        }

        [Fact]
        public void SendInTheBackground()
        {
            Mail mail = SimpleMail("background");
            Assert.Equal(1, mail.Send("127.0.0.1", this.Port, "", "", false, false, true));
            WaitSent(mail);
            Assert.False(mail.hasFailed(), mail.GetLastError());
            Assert.Equal(1, this.server.ReceivedEmailCount);

            mail = SimpleMail("closed");
            // A background send returns 1 even to a closed port; the failure only shows later
            // through hasFailed and the error text.
            Assert.Equal(1, mail.Send("127.0.0.1", ClosedPort(), "", "", false, false, true));
            WaitSent(mail);
            Assert.True(mail.hasFailed());
            Assert.NotEmpty(mail.GetLastError());
        }

        [Fact]
        public void SendWithProgressWindow()
        {
            Mail mail = SimpleMail("window");
            // A failed send shows a modal message box: close it, so that the test fails instead of hanging.
            using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer())
            {
                closer.Interval = 4000;
                // The forms are copied with ToArray first, because closing a form changes
                // Application.OpenForms while it is being walked.
                closer.Tick += delegate { foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Close(); };
                closer.Start();
                Assert.Equal(1, mail.Send("127.0.0.1", this.Port, "", "", false, true, true));
                // The progress window already exists and is visible when Send returns.
                Win_SendingInProgress window = Application.OpenForms.OfType<Win_SendingInProgress>().Single();
                Assert.True(window.Visible);
                WaitSent(mail);
                // Once the send has ended, the window is no longer visible.
                Assert.False(window.Visible);
            }
            Assert.False(mail.hasFailed(), mail.GetLastError());
            Assert.Equal(1, this.server.ReceivedEmailCount);
        }

        [Fact]
        public void CancelBackgroundSend()
        {
            Mail mail = SimpleMail("cancel");
            Assert.Equal(1, mail.Send("127.0.0.1", this.Port, "", "", false, false, true));
            mail.CancelSend();
            WaitSent(mail);
            // The extra 200 ms gives a delivery that slipped through time to reach the server
            // before the count is checked.
            Thread.Sleep(200);
            Assert.Equal(0, this.server.ReceivedEmailCount);
        }

        [Fact]
        public void ValidCertificateIsAccepted()
        {
            // With no policy errors the callback accepts, without looking at the null sender,
            // certificate or chain.
            Assert.True(Mail.ValidateServerCertificate(null, null, null, SslPolicyErrors.None));
        }

        [Fact]
        public void ClearStartsANewMessage()
        {
            Mail mail = SimpleMail("first");
            // A failed background send first leaves isSent, hasFailed and the error set, so the
            // reset done by Clear can be seen.
            mail.Send("127.0.0.1", ClosedPort(), "", "", false, false, true);
            WaitSent(mail);

            Assert.Equal(1, mail.Clear());
            Assert.False(mail.isSent());
            Assert.False(mail.hasFailed());
            Assert.Empty(mail.GetLastError());

            mail.AddTo("second@example.org");
            mail.setFrom("from@example.org");
            mail.setSubject("second");
            mail.setBody("<p>second</p>");
            mail.validBody();
            Assert.True(1 == mail.Send("127.0.0.1", this.Port, "", "", false, false, false), mail.GetLastError());
            SmtpMessage got = this.server.ReceivedEmail[0];
            // The inbox holds only the second message, at index 0, so none of the first message's
            // data survived Clear.
            Assert.Equal("second", got.Headers["Subject"]);
            Assert.Equal("second@example.org", got.Headers["To"]);
        }
    }
}
