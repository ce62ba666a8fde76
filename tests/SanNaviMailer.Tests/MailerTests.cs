/*
 * Tests build a Mailer through its public members and check the MailItem it fills, the message
 * boxes it shows, and what Display and Send write to standard output. Messages runs the calls
 * while a Windows Forms timer closes each message box and gathers its text, and it holds the X11
 * driver's queue lock meanwhile. Output swaps Console.Out to capture writes. A failed step is
 * checked by showing that a later Send writes nothing. Tests share Console.Out, the open forms and
 * temp files, so parallel runs are turned off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using Outlook;
using SanNaviMailer_Trial;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SanNaviMailer.Tests
{
    /// <summary>
    /// Each test drives a new Mailer as a COM client does, with Outlook and Word played by the stand-ins.
    /// </summary>
    public class MailerTests
    {
        /// <summary>
        /// The Word document is read from beside the test assembly and never written.
        /// </summary>
        private static readonly string Docx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "offer.docx");
        /// <summary>
        /// Files the tests write go here; the static constructor creates the folder once.
        /// </summary>
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "SanNaviMailer.Tests");

        static MailerTests()
        {
            // libgdiplus is not safe when two threads set up text for the first time together, as a failing
            // job's message box and wait dialog do. One of each is shown and closed here, before any test.
            Messages(() => MessageBox.Show("Warm-up"));
            // The dialog gets its own thread and message loop, and Shown ends that loop, so Join
            // returns once the dialog has been shown once.
            Thread thread = new Thread(() =>
            {
                Dialog dialog = new Dialog();
                dialog.Shown += (s, e) => System.Windows.Forms.Application.ExitThread();
                System.Windows.Forms.Application.Run(dialog);
            });
            thread.Start();
            thread.Join();
            // CreateDirectory does nothing when the folder exists, so a rerun keeps working.
            Directory.CreateDirectory(Folder);
        }

        /// <summary>
        /// Makes the calls, closes each message box that they show, and returns the messages.
        /// </summary>
        private static List<string> Messages(Action calls)
        {
            List<string> messages = new List<string>();
            // A Forms timer ticks only while a message loop runs, and a modal message box runs
            // one, so Tick fires while MessageBox.Show is still blocking; each box stays open for
            // up to about 200 ms.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    // ToList copies OpenForms before any Close changes it, and wait dialogs are
                    // skipped so that only message boxes are read and closed.
                    foreach (Form box in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => !(f is Dialog)).ToList())
                    {
                        // Mono's message box keeps its text in this field.
                        messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        box.Close();
                    }
                };
                timer.Start();
                // Mono's X11 driver takes this lock when a thread makes its first window. Holding it during the calls
                // keeps each wait dialog from drawing before CloseWaitForm aborts its thread: a thread aborted while it
                // drew left libgdiplus objects that were then freed twice (cairo_destroy), and a dialog that joined the
                // open forms while a message box went through them made ShowDialog throw.
                object queues = ((Hashtable)typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11")
                    .GetField("MessageQueues", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).SyncRoot;
                // The lock is held for the calls only; the using block then disposes the timer, so
                // no tick outlives this helper.
                lock (queues)
                    calls();
            }
            // The messages come in the order the ticks found the boxes; an empty list means that
            // no box was shown.
            return messages;
        }

        /// <summary>
        /// What the calls write to standard output.
        /// </summary>
        private static string Output(Action calls)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                calls();
            }
            finally
            {
                // Restoring in finally keeps a throwing call from leaving later tests writing into
                // this StringWriter.
                Console.SetOut(console);
            }
            // An empty string means nothing was written, which tests use to show that Send was
            // held back.
            return output.ToString();
        }

        private static string Unzip(string zipFile, string endOfName)
        {
            using (ZipFile zip = ZipFile.Read(zipFile))
            {
                // Single requires exactly one entry, and EndsWith allows a folder prefix in the
                // entry's name.
                ZipEntry entry = Assert.Single(zip.Entries);
                Assert.EndsWith(endOfName, entry.FileName);
                return new StreamReader(entry.OpenReader()).ReadToEnd();
            }
        }

        [Fact]
        public void AddressesAreJoinedWithSemicolonsAndBlankOnesIgnored()
        {
            Mailer mailer = new Mailer();
            mailer.AddTo("a@x.org");
            mailer.AddTo(" ");
            mailer.AddTo("b@y.org");
            mailer.AddCC("c@x.org");
            mailer.AddCC("d@y.org");
            mailer.AddBCC("");
            mailer.AddBCC("e@x.org");

            MailItem mail = mailer.GetMailItem();
            Assert.Equal("a@x.org;b@y.org", mail.To);
            Assert.Equal("c@x.org;d@y.org", mail.CC);
            Assert.Equal("e@x.org", mail.BCC);
        }

        [Fact]
        public void SubjectIsSetAndABlankSenderLeavesTheSender()
        {
            Mailer mailer = new Mailer();
            mailer.AddSubject("Offer");
            mailer.SendFrom("sales@x.org");
            // A whitespace sender is ignored and the earlier sender stays.
            mailer.SendFrom(" ");

            Assert.Equal("Offer", mailer.GetMailItem().Subject);
            Assert.Equal("sales@x.org", mailer.GetMailItem().SentOnBehalfOfName);
        }

        [Fact]
        public void BodyIsAppendedClearedAndReplaced()
        {
            Mailer mailer = new Mailer();
            // The item is taken before the body calls and still shows their changes, so
            // GetMailItem returns the live item and not a copy.
            MailItem mail = mailer.GetMailItem();
            mailer.AddHTMLBody("A");
            mailer.AddHTMLBody("B");
            // A second append is joined by " <br>": "A" then "B" gives "A <br>B".
            Assert.Equal("A <br>B", mail.HTMLBody);

            // After clearing, the next append has no separator.
            mailer.BodyClear();
            Assert.Equal("", mail.HTMLBody);
            mailer.AddHTMLBody("C");
            Assert.Equal("C", mail.HTMLBody);

            mailer.SetHTMLBodyFormat();
            Assert.Equal(OlBodyFormat.olFormatHTML, mail.BodyFormat);
        }

        [Fact]
        public void AddAttachmentAttachesAFileAndAMissingFileBlocksSend()
        {
            string file = Path.Combine(Folder, "note.txt");
            File.WriteAllText(file, "note");
            Mailer mailer = new Mailer();
            Attachments attachments = mailer.GetMailItem().Attachments;
            mailer.AddAttachment(file);
            Assert.Equal("note.txt", attachments[1].FileName);
            // Size counts the bytes read from the file: "note" is 4.
            Assert.Equal(4, attachments[1].Size);

            // A missing file shows one message instead of throwing, and it leaves the count at 1.
            Assert.Single(Messages(() => mailer.AddAttachment(Path.Combine(Folder, "missing.txt"))));
            Assert.Equal(1, attachments.Count);
            // After the failure Send writes nothing, not even "Sent".
            Assert.Equal("", Output(mailer.Send));
        }

        [Fact]
        public void AddZipFileAttachmentNamesTheArchiveByDisplayNameOrBySource()
        {
            string file = Path.Combine(Folder, "report.txt");
            File.WriteAllText(file, "quarterly report");
            Mailer mailer = new Mailer();
            Attachments attachments = mailer.GetMailItem().Attachments;
            Assert.Empty(Messages(() =>
            {
                mailer.AddZipFileAttachment(file, "Archive");
                // With an empty name the archive is named after the source file without its
                // extension: report.txt gives report.zip.
                mailer.AddZipFileAttachment(file, "");
            }));

            Assert.Equal("Archive.zip", attachments[1].FileName);
            Assert.Equal("report.zip", attachments[2].FileName);
            // The archive is written to the system temp folder, and the attachment's size must
            // equal that file's length.
            string zipFile = Path.Combine(Path.GetTempPath(), "Archive.zip");
            Assert.Equal(new FileInfo(zipFile).Length, attachments[1].Size);
            Assert.Equal("quarterly report", Unzip(zipFile, "report.txt"));
        }

        [Fact]
        public void AddZipFolderAttachmentZipsTopLevelFilesAndNeedsANameAndAFolder()
        {
            string folder = Path.Combine(Folder, "docs");
            // b.txt sits in a subfolder, and Unzip's single-entry check proves it was left out.
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "top");
            File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "below");
            Mailer mailer = new Mailer();
            Attachments attachments = mailer.GetMailItem().Attachments;
            Assert.Empty(Messages(() => mailer.AddZipFolderAttachment(folder, "Docs")));
            Assert.Equal("Docs.zip", attachments[1].FileName);
            Assert.Equal("top", Unzip(Path.Combine(Path.GetTempPath(), "Docs.zip"), "a.txt"));

            // One message comes from each failing call, in call order: the empty name first, then
            // the missing folder.
            Assert.Equal(new[] { "Invalid Display Name!", "Invalid Folder Path!" }, Messages(() =>
            {
                mailer.AddZipFolderAttachment(folder, "");
                mailer.AddZipFolderAttachment(Path.Combine(Folder, "missing"), "Missing");
            }));
            Assert.Equal(1, attachments.Count);
            Assert.Equal("", Output(mailer.Send));
        }

        [Fact]
        public void DisplayAndSendWriteTheItemOnce()
        {
            Mailer mailer = new Mailer();
            mailer.AddTo("a@x.org");
            mailer.AddSubject("Offer");
            mailer.AddHTMLBody("<b>Hello</b>");

            string shown = Output(mailer.Display);
            // The "\n" endings assume that Console.WriteLine ends lines with "\n" on this
            // platform.
            Assert.Contains("To: a@x.org\n", shown);
            Assert.Contains("HTMLBody: <b>Hello</b>\n", shown);
            Assert.DoesNotContain("Sent", shown);
            string sent = Output(mailer.Send);
            Assert.StartsWith("Sent\n", sent);
            // Send's output is "Sent" plus exactly what Display wrote.
            Assert.Equal(shown, sent.Substring("Sent\n".Length));
        }

        [Fact]
        public void AddBodyFromWordDocAddsTheDocumentAfterOrInsteadOfTheBody()
        {
            Mailer mailer = new Mailer();
            mailer.AddHTMLBody("Hello");
            Assert.Empty(Messages(() => mailer.AddBodyFromWordDoc(Docx, true)));
            // With true the document's paragraphs follow "Hello", each ending in "\r\n", and Body
            // decodes the HTML-encoded "&".
            Assert.Equal("Hello\r\nDear Ivan Petrov,\r\nOur offer & terms are attached.\r\n", mailer.GetMailItem().Body);

            mailer = new Mailer();
            mailer.AddHTMLBody("Hello");
            Assert.Empty(Messages(() => mailer.AddBodyFromWordDoc(Docx, false)));
            // With false the document replaces the earlier body.
            Assert.Equal("Dear Ivan Petrov,\r\nOur offer & terms are attached.\r\n", mailer.GetMailItem().Body);
        }

        [Fact]
        public void AddWordDocAsPdfAttachmentAttachesThePdfUnderItsName()
        {
            Mailer mailer = new Mailer();
            Assert.Empty(Messages(() => mailer.AddWordDocAsPdfAttachment(Docx, "Offer")));

            // The PDF is read from the folder named by the TEMP variable, and each paragraph must
            // appear as a text-drawing Tj operand.
            string pdf = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "Offer.pdf"));
            Assert.StartsWith("%PDF-", pdf);
            Assert.Contains("(Dear Ivan Petrov,) Tj", pdf);
            Assert.Contains("(Our offer & terms are attached.) Tj", pdf);
            Assert.Equal("Offer.pdf", mailer.GetMailItem().Attachments[1].FileName);
        }

        [Fact]
        public void AMissingWordDocShowsAMessageAttachesNothingAndBlocksSend()
        {
            string missing = Path.Combine(Folder, "missing.docx");
            Mailer mailer = new Mailer();
            // Each missing-document call shows one message, so two calls give two.
            Assert.Equal(2, Messages(() =>
            {
                mailer.AddBodyFromWordDoc(missing, true);
                mailer.AddWordDocAsPdfAttachment(missing, "Missing");
            }).Count);
            // Running must read 0 after both failures.
            Assert.Equal(0, Microsoft.Office.Interop.Word.Application.Running);
            Assert.Equal(0, mailer.GetMailItem().Attachments.Count);
            // Neither failure adds an attachment, and Send is held back.
            Assert.Equal("", Output(mailer.Send));
        }
    }
}
