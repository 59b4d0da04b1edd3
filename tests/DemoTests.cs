/*
 * Runs the Demo form against a local POP3 server and reads the result back from its controls by
 * name, reaching private fields through reflection. Each test builds its own form with ShowDemo,
 * clicks buttons with PerformClick and compares list rows flattened by Rows. Modal dialogs would
 * block PerformClick until closed, so AnswerNextDialog schedules a timer first that answers the
 * dialog from inside its modal loop. Tests run one at a time because they share the server and its
 * mailbox.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Email.Net.Pop3;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AttachmentSaveExample.Tests
{
    /// <summary>
    /// Drives the Demo form against pop3/start's server, which holds the messages of pop3/mail/.
    /// </summary>
    public class DemoTests
    {
        /// <summary>
        /// Expected message list rows, one per sample message in mailbox order, with cells joined
        /// by "|" as Rows does.
        /// </summary>
        private static readonly string[] SampleRows =
        {
            "alice@example.org|Quarterly report|+",
            "bob@example.net|Lunch on Friday?|-",
            "zoe@example.com|Grüße aus Köln|+"
        };

        [Fact]
        public void StartOpensTheWindowAndKeepsRunning()
        {
            using (var program = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Demo).Assembly.Location + "\"") { UseShellExecute = false }))
            {
                // WaitForExit returns false when the process is still running after five seconds,
                // so the program has not crashed or exited on its own.
                Assert.False(program.WaitForExit(5000));
                // Kill ends the still-running program so it does not outlive the test.
                program.Kill();
            }
        }

        [Fact]
        public void GetMessagesListsEveryMessageEachTime()
        {
            var demo = ShowDemo();
            // A second fetch must give the same rows: the list is not appended to, and the
            // messages stay on the server because GetAllMessages sends no delete.
            for (var fetch = 0; fetch < 2; fetch++)
            {
                ((Button)demo.Controls["bGetMessage"]).PerformClick();
                Assert.Equal(SampleRows, Rows(demo, "messageList"));
            }
            demo.Close();
        }

        [Fact]
        public void GetMessagesRefusesMissingFieldsAndFailedLogins()
        {
            var demo = ShowDemo();
            demo.Controls["host"].Text = string.Empty;
            // An empty host is refused before any connection, and focus moves to the field that
            // needs filling.
            Assert.Equal("Host must be specified", ClickAnsweringMessageBox(demo));
            Assert.Equal("host", demo.ActiveControl.Name);
            demo.Controls["login"].Text = string.Empty;
            Assert.Equal("Login must be specified", ClickAnsweringMessageBox(demo));
            Assert.Equal("login", demo.ActiveControl.Name);

            demo.Controls["host"].Text = "127.0.0.1";
            demo.Controls["login"].Text = "demo";
            ((Button)demo.Controls["bGetMessage"]).PerformClick();
            demo.Controls["password"].Text = "wrong";
            // A refused password and a failed connection (port 1 below) both reach the form as an
            // Error response from Login, so both show the same text.
            Assert.Equal("Authentication failed. Please check connection settings", ClickAnsweringMessageBox(demo));
            ((NumericUpDown)demo.Controls["port"]).Value = 1;
            Assert.Equal("Authentication failed. Please check connection settings", ClickAnsweringMessageBox(demo));
            // The failed fetches leave the list from the earlier success in place.
            Assert.Equal(SampleRows, Rows(demo, "messageList"));
            // The refused client is not logged in, so closing sends nothing over its closed connection.
            demo.Close();
        }

        [Fact]
        public void SelectingAMessageListsItsAttachmentCopies()
        {
            var demo = ShowDemo();
            ((Button)demo.Controls["bGetMessage"]).PerformClick();
            var messages = (ListView)demo.Controls["messageList"];
            messages.Items[0].Selected = true;
            // The third cell matches the decoded byte size; the chart is 69 bytes, as the parser
            // test checks.
            Assert.Equal(new[] { "chart.png|.png|69", "notes.txt|.txt|108" }, Rows(demo, "attachmentList"));
            messages.Items[2].Selected = true;
            Assert.Equal(new[] { "résumé 2026.txt|.txt|9" }, Rows(demo, "attachmentList"));
            demo.Close();
        }

        [Fact]
        public void DoubleClickStartsTheCopy()
        {
            var demo = ShowDemo();
            ((Button)demo.Controls["bGetMessage"]).PerformClick();
            ((ListView)demo.Controls["messageList"]).Items[0].Selected = true;
            var attachments = (ListView)demo.Controls["attachmentList"];
            attachments.Items[0].Selected = true;
            // OnMouseDoubleClick is protected, so reflection calls it; an exception thrown inside
            // comes wrapped in TargetInvocationException.
            var error = Assert.Throws<TargetInvocationException>(() => typeof(Control)
                .GetMethod("OnMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(attachments, new object[] { new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0) }));
            // Mono 6.8 refuses to shell-execute a file that is not executable with "Access denied" (5);
            // a path with no file behind it gives "Cannot find the specified file" (2).
            Assert.Equal(5, ((Win32Exception)error.InnerException).NativeErrorCode);
            demo.Close();
        }

        [Fact]
        public void PickedFolderReceivesTheCopies()
        {
            var demo = ShowDemo();
            var folder = PickNewFolder(demo);
            Assert.Equal(folder, demo.Controls["attachemtnSaveDirectory"].Text);
            ((Button)demo.Controls["bGetMessage"]).PerformClick();
            // The fetch writes the copies of every message into the picked folder under their
            // transfer file names; sorting makes the check independent of write order.
            Assert.Equal(new[] { "chart.png", "notes.txt", "résumé 2026.txt" },
                Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
            // A folder picked after the fetch gets the copies of the message selected there.
            PickNewFolder(demo);
            ((ListView)demo.Controls["messageList"]).Items[0].Selected = true;
            Assert.Equal(new[] { "chart.png|.png|69", "notes.txt|.txt|108" }, Rows(demo, "attachmentList"));
            demo.Close();
        }

        [Fact]
        public void ClosingLogsOut()
        {
            // The first pass logs out normally; the second drops the session first, so QUIT meets
            // a closed connection.
            foreach (var dropped in new[] { false, true })
            {
                var demo = ShowDemo();
                ((Button)demo.Controls["bGetMessage"]).PerformClick();
                // The client is private to the form, so reflection reads it to check its state.
                var client = (Pop3Client)Field(demo, "_client");
                Assert.Equal(EPop3ConnectionState.Transaction, client.ConnectionState);
                if (dropped)
                {
                    // Killing the server's session process closes it without a reply, as an idle
                    // timeout may.
                    foreach (var session in Process.GetProcessesByName("pop3"))
                    {
                        session.Kill();
                        // Waiting for the exit ensures the session is gone before the form closes.
                        session.WaitForExit();
                    }
                }
                demo.Close();
                // Disconnected in both passes, because Logout swallows the IOException from the
                // missing reply and still closes.
                Assert.Equal(EPop3ConnectionState.Disconnected, client.ConnectionState);
            }
        }

        /// <summary>
        /// Shows a fresh form filled with settings that log in to the local test server.
        /// </summary>
        private static Demo ShowDemo()
        {
            var demo = new Demo();
            demo.Show();
            demo.Controls["host"].Text = "127.0.0.1";
            ((NumericUpDown)demo.Controls["port"]).Value = 1110;
            demo.Controls["login"].Text = "demo";
            demo.Controls["password"].Text = "demo";
            return demo;
        }

        /// <summary>
        /// Picks a new empty folder through the "..." button's dialog and returns its path.
        /// </summary>
        private static string PickNewFolder(Demo demo)
        {
            // A GUID name gives a new empty folder each call, so file listings see only this
            // test's copies.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            ((FolderBrowserDialog)Field(demo, "folderBrowser")).SelectedPath = folder;
            // The answer must be scheduled before the click, since the click does not return until
            // the dialog closes.
            AnswerNextDialog(dialog => dialog.Controls.OfType<Button>().Single(button => button.Text == "OK").PerformClick());
            ((Button)demo.Controls["bPickPath"]).PerformClick();
            return folder;
        }

        private static object Field(Demo demo, string name)
        {
            return typeof(Demo).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(demo);
        }

        private static string[] Rows(Demo demo, string listName)
        {
            // Joins each item's cells with "|" to match the expected row strings.
            return ((ListView)demo.Controls[listName]).Items.Cast<ListViewItem>()
                .Select(item => string.Join("|", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(cell => cell.Text)))
                .ToArray();
        }

        /// <summary>
        /// Clicks Get Messages, closes the message box that it shows and returns the box's text.
        /// </summary>
        private static string ClickAnsweringMessageBox(Demo demo)
        {
            string text = null;
            // The box text is captured in the closure during the modal loop, so it is set by the
            // time PerformClick returns.
            AnswerNextDialog(box =>
            {
                // Mono's message box form keeps its text in this field.
                text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.Close();
            });
            ((Button)demo.Controls["bGetMessage"]).PerformClick();
            return text;
        }

        /// <summary>
        /// Hands the next modal dialog to answer once it is open; the modal loop runs the timer.
        /// </summary>
        private static void AnswerNextDialog(Action<Form> answer)
        {
            // A Windows Forms timer ticks on the UI thread, so it keeps firing inside the dialog's
            // modal loop.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // Ticks before the dialog opens find no modal form and simply poll again 100 ms
                // later.
                var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal);
                if (dialog != null)
                {
                    // Disposing first stops further ticks, so each dialog is answered once.
                    timer.Dispose();
                    answer(dialog);
                }
            };
            timer.Start();
        }
    }
}
