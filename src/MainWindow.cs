/*
 * Links this window to standard input and output. A background thread reads standard input for the
 * window's whole life and shows each line in the list, while Enter in the text box writes the
 * typed line to standard output. A pasted block of lines is sent one line at a time on its own
 * thread, each prefixed with "start "; after a line containing "(", that thread waits for a
 * matching success reply before sending the next. The shared replies collection, guarded by
 * replyLock, decides whether the reader shows a line itself or hands it to the waiting paste
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ExperienceManager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // The reader starts only after InitializeComponent, because every line it reads goes
            // to Add, which uses the list control.
            readerThread = new Thread(Run);
            readerThread.Start();
        }
        Thread readerThread;
        Thread pasteThread;
        // While a pasted command waits for its success line, the reader thread hands it the lines
        // it reads, so that only one thread reads standard input.
        readonly object replyLock = new object();
        BlockingCollection<string> replies;

        /// <summary>
        /// Because the check of replies and the hand-off happen together under replyLock, no line
        /// is lost while ManageInput switches replies on or off.
        /// </summary>
        public void Run()
        {
            while (true)
            {
                var text = Console.ReadLine();
                if (text != null)
                    lock (replyLock)
                    {
                        if (replies != null)
                            replies.Add(text);
                        else
                            Add(text);
                    }
            }
        }

        /// <summary>
        /// Return with more than one newline counts as a paste and is handed to ManageInput on a
        /// new thread. Otherwise a font command is applied locally, or the trimmed line is shown
        /// with a "SENT: " prefix, written out and cleared.
        /// </summary>
        private void Enter(object sender, KeyEventArgs e)
        {
            var msg = text.Text.Trim();
            if (e.Key == Key.Return)
            {
                if (text.Text.Count(z => z == '\n') > 1)
                {
                    pasteThread = new Thread(ManageInput);
                    pasteThread.Start();
                }
                else
                {
                    if (CheckFontSize())
                        return;

                    Add("SENT: " + msg);
                    Console.WriteLine(msg);
                    text.Clear();
                }
            }
        }

        /// <summary>
        /// Font commands are used here and never sent. Exactly two characters after the parenthesis
        /// are parsed, so "SetTopFont(14)" gives "14" and sets the text box to size 14, while
        /// SetBottomFont sizes the list instead.
        /// </summary>
        private bool CheckFontSize()
        {
            if(text.Text.StartsWith("SetTopFont("))
            {
                var txt = text.Text.Substring("SetTopFont(".Length, 2);
                text.FontSize = int.Parse(txt);
                text.Text = "";
                return true;
            }
            if (text.Text.StartsWith("SetBottomFont("))
            {
                var txt = text.Text.Substring("SetBottomFont(".Length, 2);
                list.FontSize = int.Parse(txt);
                text.Text = "";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on pasteThread, so the text box is read and cleared through the Dispatcher. Lines
        /// are trimmed and blanks are dropped, so "a\r\n\r\nb(1)" becomes "a", sent without
        /// waiting, then "b(1)", which waits.
        /// </summary>
        private void ManageInput()
        {
            List<string> msgs = new List<string>();
            this.Dispatcher.Invoke(() =>
            {
                msgs = text.Text.Split('\n').ToList();
                text.Clear();
            });

            msgs = msgs.Select(z => z.Trim()).Where(z => z != string.Empty).ToList();

            foreach (var item in msgs)
            {
                // replies is created before the command is written, so a reply that arrives at
                // once already goes to this thread and the success line cannot slip past.
                if (item.Contains("("))
                    lock (replyLock)
                        replies = new BlockingCollection<string>();
                Add("SENT: start " + item);
                Console.WriteLine("start " + item);
                if (item.Contains("("))
                {
                    string tmp = null;
                    while (true)
                    {
                        // Take blocks until the reader hands over a line. Each line is shown, and
                        // the wait ends only on a line containing both "succeeded" and the sent
                        // line, ignoring case.
                        tmp = replies.Take();
                        if (tmp != null)
                        {
                            Add(tmp);
                            if (tmp.ToLower().Contains("succeeded") && tmp.ToLower().Contains(item.ToLower()))
                                break;
                        }
                    }
                    lock (replyLock)
                    {
                        // Lines that came after the success line are shown as the reader shows them.
                        while (replies.TryTake(out tmp))
                            Add(tmp);
                        replies = null;
                    }
                }
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Failures are ignored; for example, pasteThread is still null if nothing was pasted.
            try
            {
                readerThread.Abort();
            }
            catch { }
            try
            {
                pasteThread.Abort();
            }
            catch { }
        }

        public class Message
        {
            public Message(string msg, Brush color)
            {
                this.msg = msg;
                this.color = color;
            }

            public string msg { get; set; }
            public Brush color { get; set; }
        }
        /// <summary>
        /// Called from any thread. The colour comes from the message prefix, so "SENT: " echoes
        /// stay black. The list is changed through the Dispatcher, and the newest entry is selected
        /// and scrolled into view.
        /// </summary>
        public void Add(string msg)
        {
            SolidColorBrush color = Brushes.Black;
            if (msg.StartsWith("started"))
                color = Brushes.Blue;
            else if (msg.StartsWith("succeeded"))
                color = Brushes.Green;
            else if (msg.StartsWith("failed"))
                color = Brushes.Red;
            else if (msg.StartsWith("input"))
                color = Brushes.Purple;

            this.Dispatcher.Invoke(() =>
            {
                list.Items.Add(new Message(msg, color));
                list.SelectedIndex = list.Items.Count - 1;
                list.ScrollIntoView(list.SelectedItem);
            });
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Copies the text in the clicked button's Tag to the clipboard.
            Clipboard.SetText(((Button)sender).Tag.ToString());
        }
    }
}
