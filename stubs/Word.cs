// A plain stand-in for Microsoft Word's object model (Microsoft.Office.Interop.Word). Word is a host
// program that isn't on these machines. This holds only the members that SanNaviMailer calls: it reads
// the text and fields of a .docx, writes it as plain HTML or as a minimal text PDF, and copies and pastes
// through its own clipboard, not the system's.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Word
{
    public enum WdSaveFormat { wdFormatFilteredHTML = 10 }
    public enum WdCollapseDirection { wdCollapseEnd = 0 }
    public enum WdFieldType { wdFieldEmpty = -1, wdFieldMergeField = 59 }
    public enum WdExportFormat { wdExportFormatPDF = 17 }
    public enum WdExportOptimizeFor { wdExportOptimizeForPrint = 0 }
    public enum WdExportRange { wdExportAllDocument = 0 }
    public enum WdExportItem { wdExportDocumentContent = 0 }
    public enum WdExportCreateBookmarks { wdExportCreateWordBookmarks = 2 }

    public class Application
    {
        /// <summary>
        /// How many applications have been started and not quit, as Word processes left running would be.
        /// </summary>
        public static int Running;

        public Application()
        {
            Running++;
        }

        public Documents Documents { get; } = new Documents();

        /// <summary>
        /// SaveChanges is not read and no document is saved, unlike Word, which saves, discards or
        /// prompts for changed documents as SaveChanges says.
        /// </summary>
        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            Documents.Loaded.Clear();
            Running--;
        }
    }

    public class ApplicationClass : Application { }

    public class Documents
    {
        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        internal readonly List<Document> Loaded = new List<Document>();

        /// <summary>
        /// Reads the text and fields of word/document.xml and of the header and footer parts. The file is
        /// only read, whatever ReadOnly says.
        /// </summary>
        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible,
            ref object OpenAndRepair, ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            Document doc = new Document { Owner = this };
            using (ZipArchive zip = new ZipArchive(File.OpenRead((string)FileName)))
            {
                ZipArchiveEntry main = zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("Word found unreadable content in " + FileName);
                doc.Body = Read(main);
                foreach (ZipArchiveEntry part in zip.Entries.Where(e => e.FullName.StartsWith("word/header")))
                    doc.Headers.Add(Read(part));
                foreach (ZipArchiveEntry part in zip.Entries.Where(e => e.FullName.StartsWith("word/footer")))
                    doc.Footers.Add(Read(part));
            }
            Loaded.Add(doc);
            return doc;
        }

        /// <summary>
        /// Paragraphs are joined with "\r", as Word does. A field's offsets cover the text that it shows.
        /// </summary>
        private static Story Read(ZipArchiveEntry part)
        {
            XElement root;
            using (Stream stream = part.Open())
                root = XElement.Load(stream);
            Story story = new Story();
            StringBuilder text = new StringBuilder();
            Stack<Field> open = new Stack<Field>();
            bool first = true;
            foreach (XElement paragraph in root.Descendants(W + "p"))
            {
                if (!first)
                    text.Append('\r');
                first = false;
                Walk(paragraph, story, text, open);
            }
            story.Text = text.ToString();
            return story;
        }

        private static void Walk(XElement element, Story story, StringBuilder text, Stack<Field> open)
        {
            foreach (XElement e in element.Elements())
            {
                if (e.Name == W + "t")
                    text.Append(e.Value);
                else if (e.Name == W + "tab")
                    text.Append('\t');
                else if (e.Name == W + "instrText" && open.Count > 0)
                    open.Peek().Code += e.Value;
                else if (e.Name == W + "fldSimple")
                {
                    // A simple field holds its code in w:instr and shows the runs inside it.
                    Field field = new Field { Story = story, Code = (string)e.Attribute(W + "instr"), Start = text.Length };
                    Walk(e, story, text, open);
                    field.End = text.Length;
                    story.Fields.Add(field);
                }
                else if (e.Name == W + "fldChar")
                {
                    // A complex field: begin, its code in w:instrText, separate, the runs it shows, end.
                    string type = (string)e.Attribute(W + "fldCharType");
                    if (type == "begin")
                        open.Push(new Field { Story = story, Code = "", Start = -1 });
                    else if (type == "separate" && open.Count > 0)
                        open.Peek().Start = text.Length;
                    else if (type == "end" && open.Count > 0)
                    {
                        Field field = open.Pop();
                        if (field.Start < 0)
                            field.Start = text.Length;
                        field.End = text.Length;
                        story.Fields.Add(field);
                    }
                }
                else
                    Walk(e, story, text, open);
            }
        }
    }

    /// <summary>
    /// The text of the body, a header or a footer, with its fields.
    /// </summary>
    internal class Story
    {
        internal string Text = "";
        internal readonly List<Field> Fields = new List<Field>();
        internal System.Action Changed;

        internal Range All => new Range(this, 0, Text.Length);

        internal void Replace(int start, int end, string text)
        {
            Text = Text.Substring(0, start) + text + Text.Substring(end);
            int shift = text.Length - (end - start);
            foreach (Field field in Fields)
            {
                if (field.Start >= end)
                    field.Start += shift;
                if (field.End >= end)
                    field.End += shift;
            }
            Changed?.Invoke();
        }
    }

    public class _Document
    {
        internal Story Body = new Story();
        internal readonly List<Story> Headers = new List<Story>();
        internal readonly List<Story> Footers = new List<Story>();
        internal Documents Owner;

        public Range Content => Body.All;

        public IEnumerable<Field> Fields => Content.Fields;

        /// <summary>
        /// This stub always gives one section, which holds every header and footer part. Word gives
        /// one section for each section of the document, each with its own headers and footers.
        /// </summary>
        public IEnumerable<Section> Sections => new[] { new Section { Document = this } };

        internal string[] Paragraphs => Body.Text.Split('\r');

        /// <summary>
        /// One &lt;p&gt; a paragraph, HTML-encoded.
        /// </summary>
        internal string Html => string.Concat(Paragraphs.Select(p => "<p>" + WebUtility.HtmlEncode(p) + "</p>"));

        public void SaveAs(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password,
            ref object AddToRecentFiles, ref object WritePassword, ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts,
            ref object SaveNativePictureFormat, ref object SaveFormsData, ref object SaveAsAOCELetter, ref object Encoding,
            ref object InsertLineBreaks, ref object AllowSubstitutions, ref object LineEnding, ref object AddBiDiMarks)
        {
            // FileFormat is not read here: the file is always written as plain HTML paragraphs.
            // Word saves in the format that FileFormat names.
            File.WriteAllText((string)FileName, "<html><body>" + Html + "</body></html>");
        }

        /// <summary>
        /// Writes a PDF of the paragraphs as lines of Helvetica, 50 lines a page. Characters outside
        /// Latin-1 come out as '?'.
        /// </summary>
        public void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat, bool OpenAfterExport,
            WdExportOptimizeFor OptimizeFor, WdExportRange Range, int From, int To, WdExportItem Item, bool IncludeDocProps,
            bool KeepIRM, WdExportCreateBookmarks CreateBookmarks, bool DocStructureTags, bool BitmapMissingFonts,
            bool UseISO19005_1, ref object FixedFormatExtClassPtr)
        {
            // Range, From, To, Item and OpenAfterExport are not read here. The stub always writes
            // the whole body and leaves out headers, footers and layout, which Word's export
            // includes.
            List<string> objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null,
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            List<string> pages = new List<string>();
            string[] lines = Paragraphs;
            for (int i = 0; i < lines.Length; i += 50)
            {
                StringBuilder content = new StringBuilder("BT /F1 12 Tf 14 TL 72 750 Td\n");
                foreach (string line in lines.Skip(i).Take(50))
                    content.Append("(" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj T*\n");
                content.Append("ET");
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents "
                    + objects.Count + " 0 R >>");
                pages.Add(objects.Count + " 0 R");
            }
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", pages) + "] /Count " + pages.Count + " >>";

            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            StringBuilder xref = new StringBuilder("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
            for (int i = 0; i < objects.Count; i++)
            {
                xref.Append(pdf.Length.ToString("D10") + " 00000 n \n");
                pdf.Append(i + 1 + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            pdf.Append(xref + "trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + pdf.Length + "\n%%EOF\n");
            File.WriteAllBytes(OutputFileName, System.Text.Encoding.GetEncoding(28591).GetBytes(pdf.ToString()));
        }

        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            // SaveChanges is not read and nothing is written. Word saves or discards changes as
            // SaveChanges says.
            Owner?.Loaded.Remove((Document)this);
        }
    }

    public class Document : _Document { }

    public class Section
    {
        internal _Document Document;

        public IEnumerable<HeaderFooter> Headers => Document.Headers.Select(s => new HeaderFooter { Story = s });

        public IEnumerable<HeaderFooter> Footers => Document.Footers.Select(s => new HeaderFooter { Story = s });
    }

    public class HeaderFooter
    {
        internal Story Story;

        public Range Range => Story.All;
    }

    public class Field
    {
        internal Story Story;
        internal int Start, End;
        internal string Code;

        /// <summary>
        /// Only MERGEFIELD is told apart here, and every other code gives wdFieldEmpty. Word
        /// reports each field's own type, such as a date or page field.
        /// </summary>
        public WdFieldType Type => Code.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToUpperInvariant() == "MERGEFIELD"
            ? WdFieldType.wdFieldMergeField : WdFieldType.wdFieldEmpty;

        /// <summary>
        /// The text that the field shows.
        /// </summary>
        public Range Result => new Range(Story, Start, End);

        /// <summary>
        /// The field goes, and the text that it showed stays as plain text.
        /// </summary>
        public void Unlink()
        {
            Story.Fields.Remove(this);
        }
    }

    public class Range
    {
        private static string clipboard = "";
        private readonly Story story;
        private int start, end;

        internal Range(Story story, int start, int end)
        {
            this.story = story;
            this.start = start;
            this.end = end;
        }

        public string Text
        {
            get { return story.Text.Substring(start, end - start); }
            set
            {
                story.Replace(start, end, value);
                end = start + value.Length;
            }
        }

        /// <summary>
        /// A copy, so that fields can be unlinked while it is gone through.
        /// </summary>
        public IEnumerable<Field> Fields => story.Fields.Where(f => f.Start >= start && f.End <= end).ToList();

        public void Collapse(ref object Direction)
        {
            if (Equals(Direction, WdCollapseDirection.wdCollapseEnd))
                start = end;
            else
                end = start;
        }

        /// <summary>
        /// The range becomes a new paragraph mark.
        /// </summary>
        public void InsertParagraph()
        {
            Text = "\r";
        }

        public void Copy()
        {
            clipboard = Text;
        }

        public void Paste()
        {
            Text = clipboard;
        }
    }
}
