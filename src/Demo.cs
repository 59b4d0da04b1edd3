/*
 * Logs into a POP3 mailbox, lists each message with its sender, subject and an attachment flag,
 * and copies every attachment file into a chosen folder. The fetch button reads and checks the
 * connection fields, replaces any earlier client session and fills the message list, keeping each
 * message in its row's Tag. Selecting a row lists that message's attachments from their copies,
 * and double-clicking one opens its copy. Copying, listing and opening all build paths through
 * AttachmentPath from the shared _attachmentDir.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Email.Net.Pop3;

namespace AttachmentSaveExample
{
    public class Demo : Form
    {
        /// <summary>
        /// Session from the most recent fetch; it is logged out when replaced, or when the form
        /// closes, if it is still in the transaction state.
        /// </summary>
        private Pop3Client _client;
        private string _host;
        private ushort _port;
        private string _login;
        private string _password;
        /// <summary>
        /// Folder for attachment copies; it starts as the relative path ".\", so copies land in the
        /// process's working directory until another folder is picked.
        /// </summary>
        private string _attachmentDir;
        private IContainer components;
        private TextBox host;
        private NumericUpDown port;
        private TextBox login;
        private TextBox password;
        private Button bGetMessage;
        private ListView messageList;
        private ColumnHeader fromColumn;
        private ColumnHeader topicColumn;
        private ColumnHeader hasAttachmentColumn;
        private Button bPickPath;
        private TextBox attachemtnSaveDirectory;
        private FolderBrowserDialog folderBrowser;
        private ListView attachmentList;
        private ColumnHeader nameHeader;
        private ColumnHeader typeHeader;
        private ColumnHeader sizeHeader;
        
        public Demo()
        {
            InitializeComponent();
            _attachmentDir = @".\";
        }

        private void GetMessageClick(object sender, EventArgs e)
        {
            FillData();
            if (ValidateData()) 
            {
                // A client still logged in from an earlier fetch logs out before it is replaced.
                if (_client != null && _client.ConnectionState == EPop3ConnectionState.Transaction)
                {
                    _client.Logout();
                }
                _client = new Pop3Client(_host, _port, _login, _password)
                {
                    AttachmentDirectory = @".\"
                };
                var response = _client.Login();
                // On failure the method returns before the list is cleared, so rows from an
                // earlier fetch stay shown.
                if (response.Type != EPop3ResponseType.Ok)
                {
                    MessageBox.Show("Authentication failed. Please check connection settings", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                var messages = _client.GetAllMessages();
                messageList.Items.Clear();
                foreach (var message in messages)
                {
                    var item = new ListViewItem();
                    item.Text = message.From.Address;
                    item.SubItems.Add(message.Subject);
                    item.SubItems.Add(message.Attachments.Count > 0 ? "+" : "-");
                    // The selection handler reads this message back from Tag to list its
                    // attachments.
                    item.Tag = message;
                    messageList.Items.Add(item);
                    foreach (var attachment in message.Attachments)
                    {
                        // A copy from an earlier fetch is overwritten.
                        File.Copy(attachment.FullFilename, AttachmentPath(attachment.TransferFilename), true);
                    }
                }
            }
        }

        private void MessageListSelectedIndexChanged(object sender, EventArgs e)
        {
            // The event also fires when the selection is cleared; with no row selected the
            // attachment list keeps its old contents.
            if (messageList.SelectedItems.Count > 0)
            {
                var item = messageList.SelectedItems[0];
                var email = item.Tag as Email.Net.Common.Rfc822Message;
                attachmentList.Items.Clear();
                foreach (var attachment in email.Attachments)
                {
                    // Name, type and size come from the copy in the current attachment folder, so
                    // that file must exist. A folder picked after the fetch gets its copy here.
                    var path = AttachmentPath(attachment.TransferFilename);
                    if (!File.Exists(path))
                    {
                        File.Copy(attachment.FullFilename, path);
                    }
                    // The size shown is the length in bytes of the copied file, not a value taken
                    // from the message.
                    var fileInfo = new FileInfo(path);
                    var aitem = new ListViewItem();
                    aitem.Text = fileInfo.Name;
                    aitem.SubItems.Add(fileInfo.Extension);
                    aitem.SubItems.Add(fileInfo.Length.ToString());
                    aitem.Tag = attachment;
                    attachmentList.Items.Add(aitem);
                }
            }
        }


        private void attachmentList_MouseDoubleClick_1(object sender, MouseEventArgs e)
        {
            if (attachmentList.SelectedItems.Count > 0)
            {
                var item = attachmentList.SelectedItems[0];
                var attachment = item.Tag as Email.Net.Common.MessageParts.Attachment;
                Process.Start(AttachmentPath(attachment.TransferFilename));
            }
        }

        /// <summary>
        /// Path.GetFileName drops any directory part of the transfer name, so "docs\report.pdf"
        /// with the default folder gives ".\report.pdf"; two attachments with the same file name
        /// map to the same path.
        /// </summary>
        private string AttachmentPath(string transferFilename)
        {
            return Path.Combine(_attachmentDir, Path.GetFileName(transferFilename));
        }

        private void PickPathClick(object sender, EventArgs e)
        {
            // Cancelling the dialog leaves the folder unchanged; a new folder affects only later
            // copies, and files already copied stay where they are.
            if(folderBrowser.ShowDialog() == DialogResult.OK)
            {
                _attachmentDir = folderBrowser.SelectedPath;
                attachemtnSaveDirectory.Text = _attachmentDir;
            }
        }

        private void DemoFormClosing(object sender, FormClosingEventArgs e)
        {
            if (_client != null && _client.ConnectionState == EPop3ConnectionState.Transaction)
            {
                _client.Logout();
            }
        }

        private void FillData()
        {
            _host = host.Text;
            // The port box's maximum of 10000 lies within the ushort range.
            _port = ushort.Parse(port.Text);
            _login = login.Text;
            _password = password.Text;
        }

        private bool ValidateData()
        {
            string message = string.Empty;
            Control control = null;
            // Both checks run; if host and login are both empty, the login check overwrites
            // control and message, so only the login error is shown and focused. Port and password
            // are not checked.
            if (string.IsNullOrEmpty(_host))
            {
                control = host;
                message = "Host must be specified";
            }
            if (string.IsNullOrEmpty(_login))
            {
                control = login;
                message = "Login must be specified";
            }
            if (control != null)
            {
                control.Focus();
                MessageBox.Show(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Windows Form Designer generated code

        /// <summary>
        /// Besides layout, this wires the click, selection, double-click and closing handlers, and
        /// gives the port box a range of 0 to 10000 with 110 as default.
        /// </summary>
        private void InitializeComponent()
        {
            host = new TextBox();
            Label lServer = new Label();
            port = new NumericUpDown();
            Label lPort = new Label();
            Label lLogin = new Label();
            Label lPassword = new Label();
            login = new TextBox();
            password = new TextBox();
            bGetMessage = new Button();
            messageList = new ListView();
            fromColumn = new ColumnHeader();
            topicColumn = new ColumnHeader();
            hasAttachmentColumn = new ColumnHeader();
            Label lDescription = new Label();
            bPickPath = new Button();
            Label lSavePath = new Label();
            attachemtnSaveDirectory = new TextBox();
            folderBrowser = new FolderBrowserDialog();
            attachmentList = new ListView();
            nameHeader = new ColumnHeader();
            typeHeader = new ColumnHeader();
            sizeHeader = new ColumnHeader();
            Label label1 = new Label();
            ((ISupportInitialize)(port)).BeginInit();
            SuspendLayout();
            // 
            // lServer
            // 
            lServer.AutoSize = true;
            lServer.Location = new Point(19, 61);
            lServer.Name = "lServer";
            lServer.Size = new Size(32, 13);
            lServer.TabIndex = 0;
            lServer.Text = "Host:";
            // 
            // lPort
            // 
            lPort.AutoSize = true;
            lPort.Location = new Point(19, 86);
            lPort.Name = "lPort";
            lPort.Size = new Size(29, 13);
            lPort.TabIndex = 1;
            lPort.Text = "Port:";
            // 
            // lLogin
            // 
            lLogin.AutoSize = true;
            lLogin.Location = new Point(19, 113);
            lLogin.Name = "lLogin";
            lLogin.Size = new Size(36, 13);
            lLogin.TabIndex = 2;
            lLogin.Text = "Login:";
            // 
            // lPassword
            // 
            lPassword.AutoSize = true;
            lPassword.Location = new Point(19, 139);
            lPassword.Name = "lPassword";
            lPassword.Size = new Size(56, 13);
            lPassword.TabIndex = 3;
            lPassword.Text = "Password:";
            // 
            // lDescription
            // 
            lDescription.Anchor = AnchorStyles.Top;
            lDescription.AutoSize = true;
            lDescription.Font = new Font("Arial", 8.25f, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
            lDescription.Location = new Point(216, 9);
            lDescription.Name = "lDescription";
            lDescription.Size = new Size(294, 14);
            lDescription.TabIndex = 53;
            lDescription.Text = "This example shows how to work with attachments";
            // 
            // lSavePath
            // 
            lSavePath.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lSavePath.AutoSize = true;
            lSavePath.Location = new Point(19, 391);
            lSavePath.Name = "lSavePath";
            lSavePath.Size = new Size(107, 13);
            lSavePath.TabIndex = 63;
            lSavePath.Text = "Attachment directory:";
            // 
            // host
            // 
            host.Location = new Point(83, 58);
            host.Name = "host";
            host.Size = new Size(150, 20);
            host.TabIndex = 54;
            host.Text = "pop.someserver.com";
            // 
            // port
            // 
            port.Location = new Point(83, 84);
            port.Maximum = new decimal(new[] { 10000, 0, 0, 0 });
            port.Name = "port";
            port.Size = new Size(150, 20);
            port.TabIndex = 55;
            port.Value = new decimal(new[] { 110, 0, 0, 0 });
            // 
            // login
            // 
            login.Location = new Point(83, 110);
            login.Name = "login";
            login.Size = new Size(150, 20);
            login.TabIndex = 56;
            login.Text = "mail@someserver.com";
            // 
            // password
            // 
            password.Location = new Point(83, 136);
            password.Name = "password";
            password.PasswordChar = '*';
            password.Size = new Size(150, 20);
            password.TabIndex = 57;
            // 
            // bGetMessage
            // 
            bGetMessage.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            bGetMessage.Location = new Point(598, 390);
            bGetMessage.Name = "bGetMessage";
            bGetMessage.Size = new Size(122, 23);
            bGetMessage.TabIndex = 59;
            bGetMessage.Text = "Get Messages";
            bGetMessage.UseVisualStyleBackColor = true;
            bGetMessage.Click += GetMessageClick;
            // 
            // messageList
            // 
            messageList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            messageList.Columns.AddRange(new[] { fromColumn, topicColumn, hasAttachmentColumn });
            messageList.FullRowSelect = true;
            messageList.GridLines = true;
            messageList.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            messageList.Location = new Point(240, 55);
            messageList.MultiSelect = false;
            messageList.Name = "messageList";
            messageList.ShowGroups = false;
            messageList.Size = new Size(480, 223);
            messageList.Sorting = SortOrder.Ascending;
            messageList.TabIndex = 61;
            messageList.UseCompatibleStateImageBehavior = false;
            messageList.View = View.Details;
            messageList.SelectedIndexChanged += MessageListSelectedIndexChanged;
            // 
            // fromColumn
            // 
            fromColumn.Text = "From";
            fromColumn.Width = 90;
            // 
            // topicColumn
            // 
            topicColumn.Text = "Topic";
            topicColumn.Width = 150;
            // 
            // hasAttachmentColumn
            // 
            hasAttachmentColumn.Text = "Has Attachment";
            hasAttachmentColumn.Width = 89;
            // 
            // bPickPath
            // 
            bPickPath.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            bPickPath.Location = new Point(434, 390);
            bPickPath.Name = "bPickPath";
            bPickPath.Size = new Size(33, 23);
            bPickPath.TabIndex = 62;
            bPickPath.Text = "...";
            bPickPath.UseVisualStyleBackColor = true;
            bPickPath.Click += PickPathClick;
            // 
            // attachemtnSaveDirectory
            // 
            attachemtnSaveDirectory.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            attachemtnSaveDirectory.Location = new Point(132, 390);
            attachemtnSaveDirectory.Name = "attachemtnSaveDirectory";
            attachemtnSaveDirectory.ReadOnly = true;
            attachemtnSaveDirectory.Size = new Size(296, 20);
            attachemtnSaveDirectory.TabIndex = 64;
            attachemtnSaveDirectory.Text = @".\";
            // 
            // attachmentList
            // 
            attachmentList.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            attachmentList.Columns.AddRange(new[] { nameHeader, typeHeader, sizeHeader });
            attachmentList.FullRowSelect = true;
            attachmentList.GridLines = true;
            attachmentList.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            attachmentList.Location = new Point(240, 284);
            attachmentList.MultiSelect = false;
            attachmentList.Name = "attachmentList";
            attachmentList.ShowGroups = false;
            attachmentList.Size = new Size(480, 100);
            attachmentList.Sorting = SortOrder.Ascending;
            attachmentList.TabIndex = 65;
            attachmentList.UseCompatibleStateImageBehavior = false;
            attachmentList.View = View.Details;
            attachmentList.MouseDoubleClick += attachmentList_MouseDoubleClick_1;
            // 
            // nameHeader
            // 
            nameHeader.Text = "Name";
            nameHeader.Width = 120;
            // 
            // typeHeader
            // 
            typeHeader.Text = "Type";
            // 
            // sizeHeader
            // 
            sizeHeader.Text = "Size (bytes)";
            sizeHeader.Width = 120;
            // 
            // label1
            // 
            label1.Anchor = AnchorStyles.Top;
            label1.AutoSize = true;
            label1.Font = new Font("Arial", 8.25f, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
            label1.Location = new Point(220, 23);
            label1.Name = "label1";
            label1.Size = new Size(286, 14);
            label1.TabIndex = 66;
            label1.Text = "Double click on attachment in bottom list to open it";
            // 
            // Demo
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(726, 422);
            Controls.Add(label1);
            Controls.Add(attachmentList);
            Controls.Add(attachemtnSaveDirectory);
            Controls.Add(lSavePath);
            Controls.Add(bPickPath);
            Controls.Add(messageList);
            Controls.Add(bGetMessage);
            Controls.Add(password);
            Controls.Add(login);
            Controls.Add(port);
            Controls.Add(host);
            Controls.Add(lDescription);
            Controls.Add(lPassword);
            Controls.Add(lLogin);
            Controls.Add(lPort);
            Controls.Add(lServer);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "Demo";
            Text = "Email.Net Attachment Save example";
            FormClosing += DemoFormClosing;
            ((ISupportInitialize)(port)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion
    }
}
