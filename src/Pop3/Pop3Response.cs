namespace Email.Net.Pop3
{
    /// <summary>
    /// A POP3 server reply: its status and the text after it.
    /// </summary>
    public class Pop3Response
    {
        public Pop3Response(EPop3ResponseType type, string message)
        {
            Type = type;
            Message = message;
        }

        public EPop3ResponseType Type { get; private set; }

        public string Message { get; private set; }
    }
}
