namespace Email.Net.Common.MessageParts
{
    /// <summary>
    /// A message part that is a file, with its decoded body written to disk.
    /// </summary>
    public class Attachment
    {
        public Attachment(string transferFilename, string fullFilename)
        {
            TransferFilename = transferFilename;
            FullFilename = fullFilename;
        }

        /// <summary>
        /// The file name that the message gives the part.
        /// </summary>
        public string TransferFilename { get; private set; }

        /// <summary>
        /// The full path of the file that holds the decoded body.
        /// </summary>
        public string FullFilename { get; private set; }
    }
}
