using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SageLink.Tests
{
    /// <summary>
    /// The results of a run: the summary text and its email.
    /// </summary>
    public class ResultsTests
    {
        /// <summary>
        /// Takes one message on the listener as a plain SMTP server would, one that offers AUTH PLAIN
        /// but no encryption, and returns every line the client sent.
        /// </summary>
        private static string ReceiveMail(TcpListener listener)
        {
            using (TcpClient client = listener.AcceptTcpClient())
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream);
                StreamWriter writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                StringBuilder data = new StringBuilder();
                bool bData = false;
                string szLine;
                writer.WriteLine("220 localhost");
                while ((szLine = reader.ReadLine()) != null && !szLine.StartsWith("QUIT"))
                {
                    data.Append(szLine + "\r\n");
                    if (!bData || szLine == ".")
                        writer.WriteLine(szLine.StartsWith("DATA") ? "354 Send" : szLine.StartsWith("EHLO") ? "250-localhost\r\n250 AUTH PLAIN"
                            : szLine.StartsWith("STARTTLS") ? "454 TLS not available" : szLine.StartsWith("AUTH") ? "235 OK" : "250 OK");
                    bData = szLine.StartsWith("DATA") || (bData && szLine != ".");
                }
                writer.WriteLine("221 Bye");
                return data.ToString();
            }
        }

        // The form puts a Windows Forms synchronization context on this thread, which nothing
        // pumps here, so the test waits for the mail instead of awaiting it.
        [Fact]
        public void ResultsAreEmailedUnlessOnlyErrorsAreWantedAfterACleanRun()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            using (TmsFolder tms = new TmsFolder("UPDATE settings SET value = '1' WHERE key = 'EMAILRESULTS'",
                "UPDATE settings SET value = '127.0.0.1' WHERE key = 'SMTPSERVER'", "UPDATE settings SET value = '" + nPort + "' WHERE key = 'SMTPPORT'"))
            {
                Task<string> mail = Task.Run(() => ReceiveMail(listener));
                dynamic form = TmsFolder.Form(2011);
                form.PostSalesToSage();
                TmsFolder.ResultsOf(form).DisplayResults();
                form.Cleanup();

                Assert.True(mail.Wait(10000));
                string szMail = mail.Result;
                Assert.Contains("Subject: EvdeVan, Sage posting result", szMail);
                Assert.Contains("Sage posting results for Branch 2", szMail);
                Assert.Contains("2 Invoices and 3 Payments posted.\r\nThere was 3 errors", szMail);
                Assert.Contains("ERRORS:\r\n\r\nINVOICE 1, NO STOCKCODE - Newspapers", szMail);

                // Every sequence is posted now, so the next run is clean and sends nothing.
                tms.Sql("UPDATE settings SET value = '1' WHERE key = 'EMAILONLYERRORS'");
                form = TmsFolder.Form(2011);
                form.PostSalesToSage();
                TmsFolder.ResultsOf(form).DisplayResults();
                form.Cleanup();
                Assert.False(listener.Pending());
                Assert.DoesNotContain("FAILED TO SEND EMAIL", tms.Log);

                // With an SMTP user name and password the mail goes only over an encrypted
                // connection, which this server lacks, so the password never crosses in clear.
                tms.Sql("UPDATE settings SET value = 'shop' WHERE key = 'SMTPUSER'; UPDATE settings SET value = 'secret' WHERE key = 'SMTPPASSWORD';" +
                    "UPDATE settings SET value = '0' WHERE key = 'EMAILONLYERRORS'");
                mail = Task.Run(() => ReceiveMail(listener));
                form = TmsFolder.Form(2011);
                TmsFolder.ResultsOf(form).DisplayResults();
                form.Cleanup();
                Assert.True(mail.Wait(10000));
                Assert.DoesNotContain("AUTH", mail.Result);
                Assert.Contains("FAILED TO SEND EMAIL", tms.Log);
            }
            listener.Stop();
        }
    }
}
