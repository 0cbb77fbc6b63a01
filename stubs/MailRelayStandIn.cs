// Stand-in for the SMTP mail relay: netDumbster's fake SMTP server, writing each message it
// receives, as received, to a folder as one .eml file.
using System;
using System.IO;
using netDumbster.smtp;

namespace TormeRix.Stubs
{
    public static class MailRelayStandIn
    {
        public static SimpleSmtpServer Start(string mailFolder, int port = 25)
        {
            Directory.CreateDirectory(mailFolder);
            var server = Configuration.Configure().WithPort(port).Build();
            // netDumbster keeps the SMTP dot-stuffing: a line that starts with ".." began with "." in the message.
            server.MessageReceived += (_, e) => File.WriteAllText(
                Path.Combine(mailFolder, DateTime.Now.ToString("yyyyMMdd-HHmmss-") + Guid.NewGuid().ToString("N") + ".eml"),
                e.Message.Data.Replace("\n..", "\n."));
            return server;
        }
    }
}
