/*
 * Builds a single Outlook mail message for a COM client. The constructor creates the mail item,
 * the caller sets its recipients, subject, body and attachments, and then calls Display or Send.
 * Every public method except Display, Send and GetMailItem catches any exception, shows its
 * message in a message box and sets Arranged to false. Nothing sets Arranged back to true, so
 * after one failure Display and Send do nothing. The slow operations (importing a Word body,
 * converting to PDF, zipping) show a "Please wait" dialog on a second thread between CreateThread
 * and CloseWaitForm, and the files they produce are written to the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using Microsoft.Office.Interop.Word;
using Word = Microsoft.Office.Interop.Word;
using System.Windows.Forms;
using System.Threading;
using Ionic.Zip;

namespace SanNaviMailer
{
    /// <summary>
    /// ClassInterfaceType.None means no class interface is generated, so COM clients reach this
    /// object only through the iNaviMailer dispatch interface.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class Mailer : iNaviMailer
    {

        //Работа с потоками
        private ThreadStart tStart;
        /// <summary>
        /// Thread that runs the wait dialog's message loop. CreateThread sets it and CloseWaitForm
        /// aborts it and clears it, so the two calls must come in pairs, one pair at a time.
        /// </summary>
        private Thread th;
        /// <summary>
        /// Содержит действие, которое выполняется в данный момент
        /// Используется при выводе формы Please Wait
        /// </summary>
        private string action;

        /// <summary>
        /// Содержит текущий объект Mail Item
        /// </summary>
        private Outlook.MailItem oMsg;

        /// <summary>
        /// Используется для проверки корректности выполнения всех функций(без exceptions внутри)
        /// </summary>
        private bool Arranged = true;


        #region Constructor


        /// <summary>
        /// Конструктор
        /// </summary>
        public Mailer()
        {
            // Each Mailer creates its one mail item here, so one instance builds exactly one
            // message.
            Outlook.Application oApp = new Outlook.Application();
            oMsg = (Outlook.MailItem)oApp.CreateItem(Outlook.OlItemType.olMailItem);
            // Turns on themed drawing for the message boxes and the wait dialog shown later.
            System.Windows.Forms.Application.EnableVisualStyles();
        }

        #endregion

        /// <summary>
        /// Возвращает объект класса Outlook.MailItem для последующих манипуляций
        /// </summary>
        /// <returns></returns>
        public Outlook.MailItem GetMailItem()
        {
            // Returns the same item the other methods change, so edits made directly by the caller
            // mix with this object's edits and never affect Arranged.
            return oMsg;
        }

        /// <summary>
        /// Устанавливает BodyFormat текущему MailItem
        /// </summary>
        public void SetHTMLBodyFormat()
        {
            try
            {
                // If this fails, Arranged is cleared and the later Display or Send calls are
                // blocked.
                oMsg.BodyFormat = Outlook.OlBodyFormat.olFormatHTML;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Arranged = false;
            }
        }

        /// <summary>
        /// Добавляет string в телозаписки
        /// </summary>
        public void AddHTMLBody(string strContent)
        {
            try
            {
                // The test reads the plain-text Body, not HTMLBody. When Body is empty the content
                // replaces HTMLBody; otherwise it is appended after " <br>", so adding "Bye" to a
                // body ending in "Hi" gives "...Hi <br>Bye".
                if (string.IsNullOrEmpty(oMsg.Body))
                    oMsg.HTMLBody = strContent;
                else
                    oMsg.HTMLBody = oMsg.HTMLBody + " <br>" + strContent;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Arranged = false;
            }
        }

        /// <summary>
        /// Очищает тело записки
        /// </summary>
        public void BodyClear()
        {
            try
            {
                // Remove(0) returns an empty string, so HTMLBody becomes empty; a null HTMLBody
                // throws here and is reported like any other failure.
                oMsg.HTMLBody = oMsg.HTMLBody.Remove(0);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Arranged = false;
            }
        }

        /// <summary>
        /// Показывает форму
        /// </summary>
        public void Display()
        {
            // Display(false) opens the message window without modality, so the call returns
            // without waiting for the user to close it.
            if (Arranged)
                oMsg.Display(false);
        }


        public void Send()
        {
            // Sends only when no earlier call failed; a failed instance can never send.
            if (Arranged)
                oMsg.Send();
        }

        /// <summary>
        /// Добавление получателя в записку
        /// </summary>
        public void AddTo(string To)
        {
            try
            {
                // Blank or whitespace-only input is ignored, and a null argument throws into the
                // catch and counts as a failure. Addresses are joined with ';', so "a@x" followed
                // by "b@x" gives "a@x;b@x".
                if (To.Trim() != "")
                {
                    if (oMsg.To == null)
                        oMsg.To = To;
                    else
                        oMsg.To = oMsg.To + ";" + To;
                }

            }

            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Arranged = false;
            }
        }


        /// <summary>
        /// Добавление адресата в CC
        /// </summary>
        public void AddCC(string CC)
        {
            try
            {
                // Same rules as AddTo: blank input is ignored and addresses are joined with ';'.
                if (CC.Trim() != "")
                {
                    if (oMsg.CC == null)
                        oMsg.CC = CC;
                    else
                        oMsg.CC = oMsg.CC + ";" + CC;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Arranged = false;
            }
        }

        /// <summary>
        /// Добавление адресата в BCC
        /// </summary>
        public void AddBCC(string BCC)
        {
            try
            {
                // Same rules as AddTo, applied to the BCC line.
                if (BCC.Trim() != "")
                {
                    if (oMsg.BCC == null)
                        oMsg.BCC = BCC;
                    else
                        oMsg.BCC = oMsg.BCC + ";" + BCC;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Arranged = false;
            }
        }

        /// <summary>
        /// Отправить на имя(установить адресат, от которого выполняется отправка)
        /// </summary>
        public void SendFrom(string FromAddress)
        {
            try
            {
                // A blank address keeps the account's default sender; otherwise the message is
                // sent on behalf of the given name.
                if (FromAddress.Trim() != "")
                    oMsg.SentOnBehalfOfName = FromAddress;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Arranged = false;
            }
        }

        /// <summary>
        /// Добавление темы в письмо
        /// </summary>
        public void AddSubject(string Subject)
        {
            try
            {
                // Each call replaces the subject rather than adding to it.
                oMsg.Subject = Subject;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Arranged = false;
            }
        }

        /// <summary>
        /// Добавление одиночного вложения
        /// </summary>
        public void AddAttachment(string FilePath)
        {
            try
            {
                // The position is one past the HTML body length, so a 120-character body gives
                // position 121, after the body text. olByValue stores a copy of the file in the
                // message. The PDF and ZIP methods also go through this method.
                int iPosition = oMsg.HTMLBody.Length + 1;
                int iAttachType = (int)Outlook.OlAttachmentType.olByValue;
                oMsg.Attachments.Add(FilePath, iAttachType, iPosition, "");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Arranged = false;
            }
        }

        /// <summary>
        /// Open a Word document with a parameter from a File, Convert to the Body(add to the body a content of a file)
        /// </summary>
        public void AddBodyFromWordDoc(string FileName, bool AddInTheEnd)
        {
            // action must be set before CreateThread, because ShowWaitForm reads it to build the
            // dialog title.
            action = "Creating a body. ";
            CreateThread();
            Microsoft.Office.Interop.Word.Application word = null;
            Word._Document SourceD = null;
            object missing = Missing.Value;
            // This single false value is passed as several boolean arguments to SaveAs and as
            // SaveChanges to Close and Quit.
            object convert = false;
            try
            {
                object objFileName = FileName;
                object readOnly = true;
                object isVisible = false;
                object format = WdSaveFormat.wdFormatFilteredHTML;
                // An empty display name makes GetTempFilePathWithExtension choose a new GUID file
                // name, so each call writes a separate HTML file.
                object saveFileHTML = GetTempFilePathWithExtension(".htm", "");

                // The mail item's inspector provides WordEditor, the Word document behind the
                // message body, which is the paste target below.
                Outlook.Inspector objInspector = oMsg.GetInspector;

                word = new Microsoft.Office.Interop.Word.Application();
                SourceD = word.Documents.Open(ref objFileName, ref missing, ref readOnly, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref isVisible, ref missing, ref missing, ref missing, ref missing);
                // Word SaveAs makes the open document refer to the saved filtered-HTML copy, so
                // the merge-field removal and the copy below work on that copy.
                SourceD.SaveAs(ref saveFileHTML, ref format, ref missing, ref missing, ref missing, ref missing, ref convert, ref missing, ref convert, ref convert, ref convert, ref missing, ref missing, ref missing, ref missing, ref missing);

                // Merge fields are replaced with their current text before copying, so the mail
                // receives plain text instead of field codes.
                removeMergeFields(ref SourceD);

                // This goes through the system clipboard, replacing whatever it held; the paste
                // below relies on nothing else changing the clipboard in between.
                SourceD.Content.Copy();

                Word._Document docEditorTemp = (Word._Document)objInspector.WordEditor;
                // If the editor is not yet available, Activate shows the inspector so that
                // WordEditor can be read. The inspector is then closed with olDiscard while the
                // document reference is kept for the paste.
                if (docEditorTemp == null)
                {
                    objInspector.Activate();
                    docEditorTemp = (Word.Document)objInspector.WordEditor;
                    objInspector.Close(Outlook.OlInspectorClose.olDiscard);
                }

                if (AddInTheEnd)
                {
                    // Collapsing to the end, inserting a paragraph and collapsing again places the
                    // pasted content on a new paragraph after the existing body.
                    Word.Range Rng = docEditorTemp.Content;
                    object start = Word.WdCollapseDirection.wdCollapseEnd;
                    Rng.Collapse(ref start);
                    Rng.InsertParagraph();
                    Rng.Collapse(ref start);
                    Rng.Paste();
                }
                else
                {
                    // Pasting onto the whole Content range replaces the existing body with the
                    // copied content.
                    docEditorTemp.Content.Paste();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Arranged = false;
            }
            finally
            {
                // The finally block closes the source and quits Word even after a failure, so
                // Word processes are not left running.
                if (SourceD != null)
                {
                    // Close and Quit both get false for SaveChanges, so the HTML copy is not saved
                    // again and Word exits without prompting.
                    SourceD.Close(ref convert, ref missing, ref missing);
                    SourceD = null;
                }
                if (word != null)
                {
                    word.Quit(ref convert, ref missing, ref missing);
                    word = null;
                }
                // Two rounds of collection and finalization let the released COM wrappers be
                // finalized, which drops their references so the Word process can exit.
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();

                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
            // Reached after failures too, because the catch handles the exception, so the wait
            // dialog always closes once CreateThread has run.
            CloseWaitForm();
        }

        /// <summary>
        /// Конвертация в PDF и добавление вложения
        /// </summary>
        public void AddWordDocAsPdfAttachment(string WordFullFileName, string DisplayNamePDF)
        {
            action = "Adding PDF attachment. ";
            // Word starts before CreateThread and outside the try, so if Word cannot start the
            // exception goes to the caller: no dialog appears and Arranged is left unchanged.
            Microsoft.Office.Interop.Word.ApplicationClass application = new Microsoft.Office.Interop.Word.ApplicationClass();
            _Document document = null;
            // The same false value is used as Visible when opening and as SaveChanges in Close
            // and Quit below.
            object isVisible = false;
            object missing = Missing.Value;
            object readOnly = true;

            CreateThread();
            try
            {
                object file = WordFullFileName;

                // Argument 3 is ReadOnly and argument 12 is Visible, so Word opens the document
                // read-only and hidden.
                document = application.Documents.Open(ref file, ref missing, ref readOnly,
                    ref missing, ref missing, ref missing,
                    ref missing, ref missing, ref missing,
                    ref missing, ref missing, ref isVisible,
                    ref missing, ref missing, ref missing,
                    ref missing);

                // Merge fields are frozen as text before export, so the PDF shows their values and
                // not the field codes.
                removeMergeFields(ref document);

                // The PDF name comes straight from DisplayNamePDF, so "Contract" gives
                // %TEMP%\Contract.pdf, and that file name is what the recipient sees.
                string strPDFFilePath = System.Environment.GetEnvironmentVariable("TEMP") + "\\" + DisplayNamePDF + ".pdf";

                WdExportFormat exportFormat = WdExportFormat.wdExportFormatPDF;
                bool openAfterExport = false;
                WdExportOptimizeFor exportOptimizeFor = WdExportOptimizeFor.wdExportOptimizeForPrint;
                WdExportRange exportRange = WdExportRange.wdExportAllDocument;
                // Word ignores the page numbers because the range is the whole document.
                int startPage = 0;
                int endPage = 0;
                WdExportItem exportItem = WdExportItem.wdExportDocumentContent;
                bool includeDocProps = true;
                bool keepIRM = true;
                WdExportCreateBookmarks createBookmarks = WdExportCreateBookmarks.wdExportCreateWordBookmarks;
                bool docStructureTags = true;
                bool bitmapMissingFonts = true;
                bool useISO19005_1 = false;
                if (document != null)
                {
                    // Exports the whole document, tuned for print, with document properties, IRM,
                    // Word-heading bookmarks and structure tags. Missing fonts are drawn as
                    // bitmaps, and the output is not PDF/A.
                    document.ExportAsFixedFormat(strPDFFilePath, exportFormat, openAfterExport,
                     exportOptimizeFor, exportRange, startPage, endPage,
                     exportItem, includeDocProps, keepIRM,
                     createBookmarks, docStructureTags, bitmapMissingFonts,
                     useISO19005_1, ref missing);

                    // A failure inside AddAttachment is handled there and clears Arranged, so this
                    // method goes on to its cleanup normally.
                    AddAttachment(strPDFFilePath);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Arranged = false;
            }
            finally
            {
                if (document != null)
                {
                    document.Close(ref isVisible, ref missing, ref missing);
                    document = null;
                }
                if (application != null)
                {
                    application.Quit(ref isVisible, ref missing, ref missing);
                    application = null;
                }
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();

                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
            CloseWaitForm();
        }

        /// <summary>
        /// Добавление *.zip файла в attachments
        /// </summary>
        /// <param name="FilePath">Путь к файлу</param>
        /// <param name="DisplayName">Если задано, то файл будет назван таким образом</param>
        public void AddZipFileAttachment(string FilePath, string DisplayName)
        {
            action = "Adding ZIP file attachment. ";
            CreateThread();
            try
            {
                using (ZipFile zip = new ZipFile())
                {
                    // The name is used only when DisplayName is empty, so "D:\docs\report.xlsx"
                    // gives <temp>\report.zip.
                    string name = ExtractName(FilePath);
                    // DotNetZip's AddFile keeps the file's directory path inside the archive.
                    zip.AddFile(FilePath);
                    string zipFileName;
                    if (!string.IsNullOrEmpty(DisplayName))
                        zipFileName = GetTempFilePathWithExtension(".zip", DisplayName);
                    else
                        zipFileName = GetTempFilePathWithExtension(".zip", name);
                    // Saving to a fixed name in the temp folder overwrites an earlier ZIP of the
                    // same name.
                    zip.Save(zipFileName);
                    AddAttachment(zipFileName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Arranged = false;
            }
            CloseWaitForm();
        }

        /// <summary>
        /// Добавление *.zip папки в attachments
        /// </summary>
        /// <param name="FolderPath">Путь к папке</param>
        /// <param name="DisplayName">Если задано, то папка будет названа таким образом</param>
        public void AddZipFolderAttachment(string FolderPath, string DisplayName)
        {
            action = "Adding ZIP folder attachment. ";
            CreateThread();
            try
            {
                // A missing folder raises ArgumentException, which the catch reports and counts as
                // a failure.
                if (Directory.Exists(FolderPath))
                {
                    // Only files directly in the folder are listed, so subfolders and their
                    // contents are not zipped.
                    string[] fileArray = Directory.GetFiles(FolderPath);
                    using (ZipFile zip = new ZipFile())
                    {
                        foreach (string file in fileArray)
                        {
                            zip.AddFile(file);
                        }
                        string zipFileName;
                        // Unlike AddZipFileAttachment, a display name is required here and no name
                        // is taken from the folder.
                        if (!string.IsNullOrEmpty(DisplayName))
                            zipFileName = GetTempFilePathWithExtension(".zip", DisplayName);
                        else
                            throw new ArgumentException("Invalid Display Name!");
                        zip.Save(zipFileName);
                        AddAttachment(zipFileName);
                    }
                }
                else
                    throw new ArgumentException("Invalid Folder Path!");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Arranged = false;
            }
            CloseWaitForm();
        }


        /// <summary>
        /// Создание пути для tmp-файла, в котором будет находиться тело письма. 
        /// 
        /// File.GetTempFileName() это не подходит - создаёт file.tmp вместо file.htm
        /// </summary>
        private string GetTempFilePathWithExtension(string extension, string displayName)
        {
            string path = Path.GetTempPath();
            // A GUID name is used only when displayName is empty; otherwise the name is
            // displayName plus the extension, so (".zip", "Docs") always gives <temp>\Docs.zip.
            string filename = Guid.NewGuid().ToString() + extension;
            if (!string.IsNullOrEmpty(displayName))
                filename = displayName + extension;
            return Path.Combine(path, filename);
        }


        /// <summary>
        /// Извлекает имя фaйла из пути, возвращает его без расширения 
        /// </summary>
        /// <param name="path">Путь D:\....\....\name.xep</param>
        /// <returns>"name"</returns>
        private string ExtractName(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                // A single trailing backslash is removed first, so "D:\a\b\" becomes "D:\a\b" and
                // gives "b" rather than an empty name.
                if (path.EndsWith("\\"))
                    path = path.Substring(0, path.Length - 1);
                path = path.Substring(path.LastIndexOf('\\') + 1);
                int pos = path.LastIndexOf(".");
                // Only the last dot counts, so "name.tar.gz" gives "name.tar", and a name without
                // a dot is returned whole.
                return pos >= 0 ? path.Substring(0, pos) : path;
            }
            else
                return string.Empty;
        }


        /// <summary>
        /// Избавляется от Merge Fields (например {DATE/MERGEFIELD}), вместо них вставляя их значения (например 25.03.15)
        /// </summary>
        private void removeMergeFields(ref Word._Document newDoc)
        {
            if (newDoc != null)
            {
                // For each section, merge fields in its headers and footers are processed, then
                // those in the document's main field collection.
                foreach (Word.Section section in newDoc.Sections)
                {
                    {
                        foreach (Word.HeaderFooter headerFooter in section.Headers)
                        {
                            foreach (Word.Field field in headerFooter.Range.Fields)
                            {
                                //Type 59 fields are merge fields
                                if (field.Type == Word.WdFieldType.wdFieldMergeField)
                                {
                                    // The result text is read before Unlink, which turns the field
                                    // into plain result text, and the saved text is then written
                                    // back into the same range.
                                    Word.Range rng = field.Result;
                                    string result = rng.Text;
                                    field.Unlink();
                                    rng.Text = result;
                                }
                            }
                        }
                    }
                    {
                        foreach (Word.HeaderFooter headerFooter in section.Footers)
                        {
                            foreach (Word.Field field in headerFooter.Range.Fields)
                            {
                                //Type 59 fields are merge fields
                                if (field.Type == Word.WdFieldType.wdFieldMergeField)
                                {
                                    Word.Range rng = field.Result;
                                    string result = rng.Text;
                                    field.Unlink();
                                    rng.Text = result;
                                }
                            }
                        }
                    }
                    {
                        // newDoc.Fields is walked inside the section loop, so it is visited once
                        // for every section.
                        foreach (Word.Field field in newDoc.Fields)
                        {
                            //Type 59 fields are merge fields
                            if (field.Type == Word.WdFieldType.wdFieldMergeField)
                            {
                                Word.Range rng = field.Result;
                                string result = rng.Text;
                                field.Unlink();
                                rng.Text = result;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Показывает сообщение что нужно подождать
        /// </summary>
        private void ShowWaitForm()
        {
            // Runs on the wait thread. The title becomes action plus the form's own title, for
            // example "Adding PDF attachment. Please wait".
            SanNaviMailer_Trial.Dialog f = new SanNaviMailer_Trial.Dialog();
            f.Text = action + f.Text;
            // Application.Run blocks this thread in the form's message loop until the form closes
            // or the thread is aborted.
            System.Windows.Forms.Application.Run(f);
        }

        /// <summary>
        /// Очищает форму Wait Form
        /// </summary>
        private void CloseWaitForm()
        {
            // Must follow CreateThread, since a null th throws here outside any catch. Abort ends
            // the dialog's message loop, Join waits for the thread to finish, and clearing th
            // readies the next CreateThread.
            th.Abort();
            th.Join();
            th = null;
        }

        /// <summary>
        /// Создание потока WaitForm
        /// </summary>
        private void CreateThread()
        {
            // A new thread is created for each slow operation; CloseWaitForm must stop one before
            // the next is started, since th holds only one.
            tStart = new ThreadStart(ShowWaitForm);
            th = new Thread(tStart);
            th.Start();
        }
    }
}
