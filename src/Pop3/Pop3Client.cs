using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Email.Net.Common;

namespace Email.Net.Pop3
{
    /// <summary>
    /// A POP3 client (RFC 1939) that logs in with USER and PASS and retrieves messages.
    /// </summary>
    public class Pop3Client
    {
        // Latin-1 maps every byte to one char and back, so message bodies pass unchanged.
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        private readonly string _host;
        private readonly ushort _port;
        private readonly string _login;
        private readonly string _password;
        private TcpClient _connection;
        private StreamReader _reader;
        private StreamWriter _writer;

        public Pop3Client(string host, ushort port, string login, string password)
        {
            _host = host;
            _port = port;
            _login = login;
            _password = password;
        }

        /// <summary>
        /// The folder that the attachments of fetched messages are written to.
        /// </summary>
        public string AttachmentDirectory { get; set; }

        public EPop3ConnectionState ConnectionState { get; private set; }

        /// <summary>
        /// Connects and logs in. A refused login or a failed connection gives an Error response.
        /// </summary>
        public Pop3Response Login()
        {
            try
            {
                _connection = new TcpClient(_host, _port);
                _reader = new StreamReader(_connection.GetStream(), Latin1);
                _writer = new StreamWriter(_connection.GetStream(), Latin1) { NewLine = "\r\n", AutoFlush = true };
                ConnectionState = EPop3ConnectionState.Authorization;
                var response = ReadResponse();
                if (response.Type == EPop3ResponseType.Ok)
                {
                    response = SendCommand("USER " + _login);
                }
                if (response.Type == EPop3ResponseType.Ok)
                {
                    response = SendCommand("PASS " + _password);
                }
                if (response.Type == EPop3ResponseType.Ok)
                {
                    ConnectionState = EPop3ConnectionState.Transaction;
                }
                else
                {
                    Close();
                }
                return response;
            }
            catch (Exception e) when (e is SocketException || e is IOException)
            {
                Close();
                return new Pop3Response(EPop3ResponseType.Error, e.Message);
            }
        }

        /// <summary>
        /// Retrieves every message of the mailbox, leaving them on the server.
        /// </summary>
        public List<Rfc822Message> GetAllMessages()
        {
            var messages = new List<Rfc822Message>();
            var count = int.Parse(SendCommand("STAT").Message.Split(' ')[0]);
            for (var number = 1; number <= count; number++)
            {
                SendCommand("RETR " + number);
                var lines = new List<string>();
                string line;
                while ((line = _reader.ReadLine()) != ".")
                {
                    // A line that begins with the termination octet comes with it doubled.
                    lines.Add(line.StartsWith(".") ? line.Substring(1) : line);
                }
                messages.Add(new Rfc822Message(string.Join("\r\n", lines), AttachmentDirectory));
            }
            return messages;
        }

        public void Logout()
        {
            try
            {
                SendCommand("QUIT");
            }
            catch (IOException)
            {
                // RFC 1939 lets a server close an idle session without a reply, and then there is
                // nothing left to log out of.
            }
            Close();
        }

        private Pop3Response SendCommand(string command)
        {
            _writer.WriteLine(command);
            return ReadResponse();
        }

        private Pop3Response ReadResponse()
        {
            var line = _reader.ReadLine();
            if (line == null)
            {
                throw new IOException("The POP3 server closed the connection");
            }
            var space = line.IndexOf(' ');
            return new Pop3Response(line.StartsWith("+OK") ? EPop3ResponseType.Ok : EPop3ResponseType.Error,
                space < 0 ? string.Empty : line.Substring(space + 1));
        }

        private void Close()
        {
            _connection?.Close();
            ConnectionState = EPop3ConnectionState.Disconnected;
        }
    }
}
