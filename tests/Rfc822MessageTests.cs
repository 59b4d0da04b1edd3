/*
 * Parses sample messages straight from disk into attachment files under the temp folder and checks
 * the decoded headers, file names and file contents. Parse turns the files' LF line ends into
 * CRLF, as the parser expects and POP3 delivers.
 */
using System.IO;
using System.Linq;
using System.Text;
using Email.Net.Common;
using Xunit;

namespace AttachmentSaveExample.Tests
{
    /// <summary>
    /// Parses the sample messages of pop3/mail/ as POP3 delivers them, with CRLF line ends.
    /// </summary>
    public class Rfc822MessageTests
    {
        [Fact]
        public void NestedMultipartAttachmentsAreDecoded()
        {
            var message = Parse("1-report.eml");
            Assert.Equal("alice@example.org", message.From.Address);
            Assert.Equal(new[] { "chart.png", "notes.txt" }, message.Attachments.Select(attachment => attachment.TransferFilename));
            var chart = File.ReadAllBytes(message.Attachments[0].FullFilename);
            // Length, the eight-byte PNG signature and a final byte above 0x7F show the base64
            // body was decoded byte for byte.
            Assert.Equal(69, chart.Length);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }, chart.Take(8));
            Assert.Equal(0x82, chart[68]);
            // Read as UTF-8, this checks that quoted-printable bytes pass through Latin-1
            // unchanged; the dot line keeps one dot since no POP3 dot-stuffing applies here.
            Assert.Equal("Café totals: 2+2=4, a line long enough to be wrapped by a soft line break.\r\n.A line that begins with a dot.",
                File.ReadAllText(message.Attachments[1].FullFilename, Encoding.UTF8));
        }

        [Fact]
        public void EncodedWordsAndTheContentTypeNameAreDecoded()
        {
            var message = Parse("3-encoded.eml");
            Assert.Equal("Grüße aus Köln", message.Subject);
            var attachment = message.Attachments.Single();
            // The name comes from the Content-Type name parameter and is decoded from
            // encoded-words.
            Assert.Equal("résumé 2026.txt", attachment.TransferFilename);
            Assert.Equal("Zoe, 2026", File.ReadAllText(attachment.FullFilename));
        }

        private static Rfc822Message Parse(string sample)
        {
            // The sample folder is found relative to the test's working directory.
            var text = File.ReadAllText(Path.Combine("..", "..", "..", "..", "pop3", "mail", sample));
            return new Rfc822Message(text.Replace("\n", "\r\n"), Path.GetTempPath());
        }
    }
}
