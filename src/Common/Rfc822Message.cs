using System;
using System.Collections.Generic;
using System.IO;
using MailAddress = System.Net.Mail.MailAddress;
using System.Text;
using System.Text.RegularExpressions;
using Email.Net.Common.MessageParts;

namespace Email.Net.Common
{
    /// <summary>
    /// An RFC 822 / MIME message, parsed from its text with CRLF line ends.
    /// </summary>
    public class Rfc822Message
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        /// <summary>
        /// Parses the message and writes the body of each attachment into attachmentDirectory.
        /// </summary>
        public Rfc822Message(string text, string attachmentDirectory)
        {
            Attachments = new List<Attachment>();
            var headers = ReadPart(text, attachmentDirectory);
            From = new MailAddress(Header(headers, "From"));
            Subject = DecodeWords(Header(headers, "Subject"));
        }

        public MailAddress From { get; private set; }

        public string Subject { get; private set; }

        public List<Attachment> Attachments { get; private set; }

        /// <summary>
        /// Reads a part's header fields, then its parts if it is a multipart, else the attachment
        /// that it may be.
        /// </summary>
        private Dictionary<string, string> ReadPart(string text, string attachmentDirectory)
        {
            text = "\r\n" + text;
            var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var body = end < 0 ? string.Empty : text.Substring(end + 4);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var unfolded = Regex.Replace(end < 0 ? text : text.Substring(0, end), @"\r\n(?=[ \t])", string.Empty);
            foreach (var field in unfolded.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var colon = field.IndexOf(':');
                var name = colon > 0 ? field.Substring(0, colon).Trim() : null;
                if (name != null && !headers.ContainsKey(name))
                {
                    headers.Add(name, field.Substring(colon + 1).Trim());
                }
            }
            var contentType = Header(headers, "Content-Type");
            var disposition = Header(headers, "Content-Disposition");
            var boundary = Parameter(contentType, "boundary");
            if (contentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) && boundary != null)
            {
                // The first piece is the preamble; the one after the close delimiter "--boundary--" is the epilogue.
                var pieces = ("\r\n" + body).Split(new[] { "\r\n--" + boundary }, StringSplitOptions.None);
                for (var i = 1; i < pieces.Length && !pieces[i].StartsWith("--"); i++)
                {
                    var lineEnd = pieces[i].IndexOf("\r\n", StringComparison.Ordinal);
                    ReadPart(lineEnd < 0 ? string.Empty : pieces[i].Substring(lineEnd + 2), attachmentDirectory);
                }
                return headers;
            }
            var filename = Parameter(disposition, "filename") ?? Parameter(contentType, "name");
            if (filename != null || disposition.StartsWith("attachment", StringComparison.OrdinalIgnoreCase))
            {
                var fullFilename = Path.GetFullPath(Path.Combine(attachmentDirectory, Guid.NewGuid().ToString("N")));
                File.WriteAllBytes(fullFilename, DecodeBody(body, Header(headers, "Content-Transfer-Encoding")));
                Attachments.Add(new Attachment(DecodeWords(filename), fullFilename));
            }
            return headers;
        }

        private static string Header(Dictionary<string, string> headers, string name)
        {
            string value;
            return headers.TryGetValue(name, out value) ? value : string.Empty;
        }

        /// <summary>
        /// The value of a parameter of a structured field such as Content-Type, or null.
        /// </summary>
        private static string Parameter(string field, string name)
        {
            var match = Regex.Match(field, @";\s*" + name + @"\s*=\s*(?:""([^""]*)""|([^;\s]+))", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value + match.Groups[2].Value : null;
        }

        private static byte[] DecodeBody(string body, string transferEncoding)
        {
            switch (transferEncoding.ToLowerInvariant())
            {
                case "base64":
                    return Convert.FromBase64String(Regex.Replace(body, @"\s", string.Empty));
                case "quoted-printable":
                    return Latin1.GetBytes(DecodeQuotedPrintable(body));
                default:
                    return Latin1.GetBytes(body);
            }
        }

        /// <summary>
        /// Undoes soft line breaks and =XX escapes; each char of the result stands for one byte.
        /// </summary>
        private static string DecodeQuotedPrintable(string text)
        {
            return Regex.Replace(text.Replace("=\r\n", string.Empty), "=([0-9A-Fa-f]{2})",
                match => ((char)Convert.ToByte(match.Groups[1].Value, 16)).ToString());
        }

        /// <summary>
        /// Decodes RFC 2047 encoded-words; white space between two of them is dropped.
        /// </summary>
        private static string DecodeWords(string text)
        {
            if (text == null)
            {
                return null;
            }
            text = Regex.Replace(text, @"(\?=)\s+(?==\?)", "$1");
            return Regex.Replace(text, @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", match =>
            {
                var encoded = match.Groups[3].Value;
                var bytes = match.Groups[2].Value.ToUpperInvariant() == "B"
                    ? Convert.FromBase64String(encoded)
                    : Latin1.GetBytes(DecodeQuotedPrintable(encoded.Replace('_', ' ')));
                return Encoding.GetEncoding(match.Groups[1].Value).GetString(bytes);
            });
        }
    }
}
