namespace Email.Net.Pop3
{
    /// <summary>
    /// The status indicator that begins a POP3 server reply (RFC 1939).
    /// </summary>
    public enum EPop3ResponseType
    {
        Ok,
        Error
    }
}
