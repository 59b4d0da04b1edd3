namespace Email.Net.Pop3
{
    /// <summary>
    /// The session states of RFC 1939, and Disconnected when there is no connection.
    /// </summary>
    public enum EPop3ConnectionState
    {
        Disconnected,
        Authorization,
        Transaction
    }
}
