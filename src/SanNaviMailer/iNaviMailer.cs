using Outlook;
using System.Runtime.InteropServices;


namespace SanNaviMailer
{
    /// <summary>
    /// Clients bind late through IDispatch and call members by name, so renaming a member breaks
    /// existing callers.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface iNaviMailer
    {
        /// <summary>
        /// Устанавливает BodyFormat текущему MailItem
        /// </summary>
        [DispId(2)]
        void SetHTMLBodyFormat();

        /// <summary>
        /// Добавляет string в телозаписки
        /// </summary>
        void AddHTMLBody(string strContent);

        /// <summary>
        /// Очищает тело записки
        /// </summary>
        void BodyClear();

        /// <summary>
        /// Показывает форму
        /// </summary>
        void Display();


        /// <summary>
        /// This sends the message only if no earlier call failed; otherwise it does nothing and
        /// reports no error.
        /// </summary>
        void Send();

        /// <summary>
        /// Добавление получателя в записку
        /// </summary>
        void AddTo(string To);


        /// <summary>
        /// Добавление адресата в CC
        /// </summary>
        void AddCC(string CC);

        /// <summary>
        /// Добавление адресата в BCC
        /// </summary>
        void AddBCC(string BCC);

        /// <summary>
        /// Добавление темы в письмо
        /// </summary>
        void AddSubject(string Subject);

        /// <summary>
        /// Отправить на имя(установить адресат, от которого выполняется отправка)
        /// </summary>
        void SendFrom(string FromAddress);

        /// <summary>
        /// Добавление одиночного вложения
        /// </summary>
        void AddAttachment(string FilePath);

        /// <summary>
        /// Открытие Word-документа и добавление содержимого в тело записки
        /// </summary>
        /// <param name="FileName">Имя *.doc/*.docx файла</param>
        /// <param name="AddInTheEnd">True - файл будет добавлен "после всего", False - перед текущим содержимым</param>
        void AddBodyFromWordDoc(string FileName, bool AddInTheEnd);

        /// <summary>
        /// Конвертирование Word файла в PDF, добавление вложением
        /// </summary>
        /// <param name="WordFullFileName">Путь к файлу</param>
        /// <param name="DisplayNamePDF">Имя вложения</param>
        void AddWordDocAsPdfAttachment(string WordFullFileName, string DisplayNamePDF);

        /// <summary>
        /// Добавление *.zip файла в attachments
        /// </summary>
        /// <param name="FilePath">Путь к файлу</param>
        /// <param name="DisplayName">Если задано, то файл будет назван таким образом</param>
        void AddZipFileAttachment(string FilePath, string DisplayName);

        /// <summary>
        /// Добавление *.zip папки в attachments
        /// </summary>
        /// <param name="FolderPath">Путь к папке</param>
        /// <param name="DisplayName">Если задано, то папка будет названа таким образом</param>
        void AddZipFolderAttachment(string FolderPath, string DisplayName);

        /// <summary>
        /// Получить текущий Outlook.MailItem
        /// </summary>
        /// <returns></returns>
        MailItem GetMailItem();
    }
}
