// Stand-in for the SMTP server: an outbox that keeps each sent mail (from, to, subject, body), in
// memory and as a file under the data folder's outbox, so that a run can read what was sent.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GALLANIX.WebServer.Services;

namespace Stubs
{
    public class MailServer
    {
        public class Mail
        {
            public string from, subject, body;
            public List<string> to;
            public DateTime sent = DateTime.UtcNow;
        }

        public static MailServer Instance { get; } = new MailServer();

        public ConcurrentQueue<Mail> Outbox { get; } = new ConcurrentQueue<Mail>();

        public void Send(string from, IEnumerable<string> to, string subject, string body)
        {
            var mail = new Mail { from = from, to = to.ToList(), subject = subject, body = body };
            Outbox.Enqueue(mail);
            string folder = Directory.CreateDirectory(Path.Combine(WebServerSettings.DataFolder, "outbox")).FullName;
            File.WriteAllText(Path.Combine(folder, $"{mail.sent:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.eml"),
                $"From: {from}\r\nTo: {string.Join(", ", mail.to)}\r\nSubject: {subject}\r\n\r\n{body}\r\n");
        }
    }
}
