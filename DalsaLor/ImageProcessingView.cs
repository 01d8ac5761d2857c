/*
 * Turns a captured image into a saved content item. The host passes the image and the title and
 * link data through SetImage and SetData before the view appears. ViewWillAppear then fills in the
 * picture, the current project's categories, the title and the link. ISBN lookup and OCR fill in
 * more fields, and Save stores the item in the database and in DataStore and flags a sync. Closing
 * the window raises OnClose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using Foundation;
using CalroRo.Helpers;
using CalroRo.Models;
using DalsaLor.Helpers;
using DalsaLor.Models;
using log4net;

namespace DalsaLor
{
    public partial class ImageProcessingView : NSViewController
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ImageProcessingView));
        private NSImage _image;
        private ActiveWindowBookmarkInfo _data;
        /// <summary>
        /// Kept in the same order as the items of cmbCategory, so the box's selected index picks
        /// the category here; ViewWillAppear refills both together.
        /// </summary>
        private List<Category> _categories = new List<Category>();

        public string CurrentProjectId { get; set; }

        public event Action OnClose;

        public ImageProcessingView(IntPtr handle) : base(handle)
        {
        }

        public void SetImage(NSImage image)
        {
            _image = image;
            // The outlet is null until the view is loaded; ViewWillAppear sets the image again, so
            // an early call still shows it.
            if (imgImage != null)
                imgImage.Image = image;
        }

        public void SetData(ActiveWindowBookmarkInfo data)
        {
            _data = data;
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
            imgImage.Image = _image;

            cmbCategory.RemoveAll();
            // Lists only categories whose ProjectID equals CurrentProjectId, so that property must
            // be set before the view appears.
            _categories = DataStore.Categories.Keys.Where(c => c.ProjectID == CurrentProjectId).ToList();
            foreach (var category in _categories)
            {
                cmbCategory.Add(new NSString(category.Name));
            }

            if (_data != null)
            {
                txtTitle.StringValue = _data.WindowTitle?.Trim() ?? "";
                txtLink.StringValue = _data.Url ?? "";
            }
        }

        public override void ViewDidDisappear()
        {
            base.ViewDidDisappear();
            OnClose?.Invoke();
        }

        partial void btnLookupISBN(NSObject sender)
        {
            ISBNService isbnService = new IsbnDBHelper();
            // The ISBN is trimmed for the lookup; on a hit, every book field overwrites its text
            // box, and missing values become empty text.
            Book book = isbnService.FindByISBN(txtISBN.StringValue.Trim());

            if (book == null)
            {
                new NSAlert() { MessageText = "No book found for ISBN " + txtISBN.StringValue }.RunModal();
                return;
            }

            txtTitle.StringValue = book.Title ?? "";
            txtAuthor.StringValue = book.Author ?? "";
            txtPublisher.StringValue = book.PublisherName ?? "";
            txtPublishDate.StringValue = book.PublishDate ?? "";
            txtEdition.StringValue = book.Edition ?? "";
            txtPlaceOfPublication.StringValue = book.PlaceOfPublication ?? "";
        }

        partial void btnOCR(NSObject sender)
        {
            var ocr = new OCRSpaceHelper();
            // AppKit controls belong to the main thread, so both handlers hop there in case the
            // helper raises them on another thread.
            ocr.OnOCRComplete += (s, text) => txtOCRText.BeginInvokeOnMainThread(() => txtOCRText.StringValue = text);
            ocr.OnOCRFailed += (s, reason) => txtOCRText.BeginInvokeOnMainThread(() =>
                new NSAlert() { MessageText = "OCR failed", InformativeText = reason, AlertStyle = NSAlertStyle.Critical }.RunModal());
            // The handlers are attached before the call starts, so a result raised during the call
            // is not lost.
            ocr.OCRImage(_image);
        }

        partial void btnSave(NSObject sender)
        {
            if (cmbCategory.SelectedIndex < 0)
            {
                new NSAlert() { MessageText = "Please choose a category" }.RunModal();
                return;
            }

            var category = _categories[(int)cmbCategory.SelectedIndex];
            // Non-blank OCR text is stored as it is; otherwise the image itself is kept, as
            // "image:" followed by its Base64 text.
            string data = !string.IsNullOrWhiteSpace(txtOCRText.StringValue) ? txtOCRText.StringValue : "image:" + ImageHelper.ImageToBase64(_image);
            DateTime? publishDate = null;
            // A bare year such as "1998" becomes 1 January 1998, and the 1–9999 check keeps the
            // DateTime constructor from throwing. Other text goes to DateTime.TryParse with the
            // current culture, and text that neither can read leaves the date null.
            if (int.TryParse(txtPublishDate.StringValue, out int year) && year >= 1 && year <= 9999)
                publishDate = new DateTime(year, 1, 1);
            else if (DateTime.TryParse(txtPublishDate.StringValue, out DateTime date))
                publishDate = date;

            var content = new Content
            {
                CategoryID = category.newId,
                Author = txtAuthor.StringValue,
                Data = data,
                Link = txtLink.StringValue,
                Title = txtTitle.StringValue,
                Added = DateTime.Now,
                Publisher = txtPublisher.StringValue,
                PublishDate = publishDate,
                Edition = txtEdition.StringValue,
                PlaceOfPublication = txtPlaceOfPublication.StringValue,
            };
            // The id the database returns for the new row is stored on the object before it joins
            // the category's list in DataStore.
            content.newId = DatabaseHelper.Content_Add(content.CategoryID, content.Author, content.Data, content.Link, content.Title,
                content.Publisher, content.PublishDate, content.Edition, content.PlaceOfPublication);
            DataStore.Categories[category].Add(content);
            SyncManager.NeedToSync = true;
            Logger.Info("Image content saved to " + category.Name);

            View.Window.Close();
        }

        partial void btnCancel(NSObject sender)
        {
            View.Window.Close();
        }
    }
}
