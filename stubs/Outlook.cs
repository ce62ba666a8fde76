// A plain stand-in for Outlook's object model (namespace Outlook). Outlook is a host program that isn't on
// these machines. This holds only the members that SanNaviMailer calls. There is no mail server and no
// window: Display writes the item to standard output, and Send writes a line "Sent" and then the same.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Word = Microsoft.Office.Interop.Word;

namespace Outlook
{
    public enum OlItemType { olMailItem = 0 }
    public enum OlBodyFormat { olFormatUnspecified = 0, olFormatHTML = 2 }
    public enum OlAttachmentType { olByValue = 1 }
    public enum OlInspectorClose { olDiscard = 1 }

    public class Application
    {
        public object CreateItem(OlItemType ItemType)
        {
            return new MailItem();
        }
    }

    public class MailItem
    {
        public string To { get; set; }
        public string CC { get; set; }
        public string BCC { get; set; }
        public string Subject { get; set; }
        public string SentOnBehalfOfName { get; set; }
        public string HTMLBody { get; set; } = "";
        public OlBodyFormat BodyFormat { get; set; }
        public Attachments Attachments { get; } = new Attachments();

        /// <summary>
        /// The plain text of HTMLBody: each &lt;br&gt; or &lt;/p&gt; becomes a line break, and the other tags go.
        /// </summary>
        public string Body => WebUtility.HtmlDecode(Regex.Replace(
            Regex.Replace(HTMLBody, @"<br\s*/?>|</p>", "\r\n", RegexOptions.IgnoreCase), "<[^>]*>", ""));

        public Inspector GetInspector => new Inspector { Item = this };

        public void Display(object Modal)
        {
            Console.WriteLine("From: " + SentOnBehalfOfName);
            Console.WriteLine("To: " + To);
            Console.WriteLine("CC: " + CC);
            Console.WriteLine("BCC: " + BCC);
            Console.WriteLine("Subject: " + Subject);
            Console.WriteLine("BodyFormat: " + BodyFormat);
            foreach (Attachment attachment in Attachments.Items)
                Console.WriteLine("Attachment: " + attachment.FileName + " (" + attachment.Size + " bytes)");
            Console.WriteLine("HTMLBody: " + HTMLBody);
        }

        public void Send()
        {
            Console.WriteLine("Sent");
            Display(false);
        }
    }

    public class Attachments
    {
        internal readonly List<Attachment> Items = new List<Attachment>();

        public int Count => Items.Count;

        public Attachment this[int Index] => Items[Index - 1];

        /// <summary>
        /// Keeps a copy of the file under DisplayName, or under the file's own name when that is empty.
        /// A file that doesn't exist throws.
        /// </summary>
        public Attachment Add(object Source, object Type, object Position, object DisplayName)
        {
            string path = (string)Source;
            string name = DisplayName as string;
            if (string.IsNullOrEmpty(name))
                name = path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            Attachment attachment = new Attachment { FileName = name, Data = File.ReadAllBytes(path) };
            Items.Add(attachment);
            return attachment;
        }
    }

    public class Attachment
    {
        public string FileName { get; internal set; }
        internal byte[] Data;

        public int Size => Data.Length;
    }

    public class Inspector
    {
        internal MailItem Item;

        /// <summary>
        /// A Word document that holds the body as plain paragraphs. Each change to it rebuilds HTMLBody.
        /// </summary>
        public object WordEditor
        {
            get
            {
                Word.Document editor = new Word.Document();
                editor.Body.Text = Item.Body.TrimEnd('\r', '\n').Replace("\r\n", "\r");
                editor.Body.Changed = () => Item.HTMLBody = editor.Html;
                return editor;
            }
        }

        public void Activate() { }

        public void Close(OlInspectorClose SaveMode) { }
    }
}
