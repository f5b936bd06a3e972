using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace KHelperFunctions.Tests
{
    /// <summary>
    /// An SMTP server on 127.0.0.1:2525 (the general section's server) that takes every message and keeps
    /// its envelope and data lines ("\n" between lines).
    /// </summary>
    internal sealed class LoopbackSmtp : IDisposable
    {
        /// <summary>
        /// Shared between the server thread, which adds under lock, and the test thread; fnTake
        /// locks on this same list.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// Number of messages fnTake has already returned; it only moves forward, to
        /// Messages.Count.
        /// </summary>
        private int nTaken;
        private readonly TcpListener oListener = new TcpListener(IPAddress.Loopback, 2525);

        public LoopbackSmtp()
        {
            // ReuseAddress lets a new instance bind port 2525 again straight after an earlier
            // instance was stopped, as happens from one test to the next.
            oListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            oListener.Start();
            // A background thread, so a listener left blocked in AcceptTcpClient does not keep the
            // test process alive.
            new Thread(fnServe) { IsBackground = true }.Start();
        }

        private void fnServe()
        {
            try
            {
                while (true)
                {
                    using (TcpClient oClient = oListener.AcceptTcpClient())
                    using (NetworkStream oStream = oClient.GetStream())
                    {
                        StreamReader oReader = new StreamReader(oStream);
                        StreamWriter oWriter = new StreamWriter(oStream) { AutoFlush = true, NewLine = "\r\n" };
                        // The client waits for this 220 greeting before sending any command, so it
                        // must come first.
                        oWriter.WriteLine("220 127.0.0.1");
                        // The leading "\n" lets every stored line, the first included, be found as
                        // "\n...\n", which is how the tests search for "\nSubject: ...\n".
                        StringBuilder sbMessage = new StringBuilder("\n");
                        bool bData = false;
                        string strLine;
                        while ((strLine = oReader.ReadLine()) != null)
                        {
                            // While in DATA, every line other than a lone "." is part of the
                            // message text.
                            if (bData && strLine != ".") { sbMessage.Append(strLine).Append('\n'); continue; }
                            // The verb is the first four characters upper-cased; lines shorter
                            // than four are compared whole and fall through to "250 ok".
                            string strVerb = strLine.Length >= 4 ? strLine.Substring(0, 4).ToUpperInvariant() : strLine;
                            // Reached only for the lone "." ending DATA: the message is stored
                            // before "250 queued" is written, so a client that has its reply finds
                            // the message already in the list; the builder is reset for a further
                            // message on the same connection.
                            if (bData) { bData = false; lock (Messages) { Messages.Add(sbMessage.ToString()); } sbMessage = new StringBuilder("\n"); oWriter.WriteLine("250 queued"); }
                            else if (strVerb == "DATA") { bData = true; oWriter.WriteLine("354 go on"); }
                            else if (strVerb == "QUIT") { oWriter.WriteLine("221 bye"); break; }
                            else { if (strVerb == "MAIL" || strVerb == "RCPT") { sbMessage.Append(strLine).Append('\n'); } oWriter.WriteLine("250 ok"); }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// (recipient, subject) of each envelope recipient of the messages received since the last call, in order.
        /// </summary>
        public List<Tuple<string, string>> fnTake()
        {
            lock (Messages)
            {
                // For each untaken message, one tuple per "RCPT TO:<" line: the address after the
                // prefix with ">" trimmed, and the text of the message's first "Subject: " line,
                // or "" when it has none. A message with two RCPT lines gives two tuples sharing
                // one subject.
                List<Tuple<string, string>> lstMails = Messages.Skip(nTaken).SelectMany(m => m.Split('\n').Where(s => s.StartsWith("RCPT TO:<"))
                    .Select(s => Tuple.Create(s.Substring(9).TrimEnd('>'), m.Split('\n').Where(l => l.StartsWith("Subject: ")).Select(l => l.Substring(9)).FirstOrDefault() ?? ""))).ToList();
                nTaken = Messages.Count;
                return lstMails;
            }
        }

        /// <summary>
        /// Stopping the listener makes a pending AcceptTcpClient throw, and fnServe's catch then
        /// ends the thread.
        /// </summary>
        public void Dispose() { oListener.Stop(); }
    }
}
