/*
 * Main window controller for a capture tool with a project combo box and a scrollable grid of
 * per-category buttons. DataStore events, the static redraw event and several view callbacks all
 * rebuild the grid through ResetDynamicUI. That method clears the buttons kept in
 * DynamicUIElements and creates one button per category of the project whose combo index matches
 * its position in DataStore.Projects. Clicking a category button captures selected text from the
 * active window into that category, stores it through DatabaseHelper and flags SyncManager.
 * ViewWillAppear does the startup work: license check, overlay and data load, reference-format
 * check and auto sync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;
using DalsaLor.Helpers;
using DalsaLor.Models;
using DalsaLor.Helpers.ViewControls;
using DalsaLor.Overlay;
using SparkleSharp;

namespace DalsaLor
{
	[Register ("ViewController")]
	public class ViewController : NSViewController
	{
		/// <summary>
		/// Position of the next button in the grid; reset to zero by ResetDynamicUI before the grid
		/// is refilled.
		/// </summary>
		private int      CategoryCount = 0;
		private bool     started = false;
		private bool     UIExists = false;
		private static int PreviousProjectID = 0;
		public  static  Project CurrentProject;

		private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(ViewController));

		/// <summary>
		/// Maps a category name to its button and highlight box, so a name already present is not
		/// drawn twice.
		/// </summary>
		private Dictionary<string, List<NSView>> DynamicUIElements = new Dictionary<string, List<NSView>>();
		/// <summary>
		/// Flipped so that y grows downward and row 0 sits at the top of the scroll view's
		/// document.
		/// </summary>
		NSView container = new FlippedView(new CGRect(0,0,800,35));

		[Outlet]
		private NSButton _btnCategory { get; set; }

		[Outlet]
		private NSButton btnExport { get; set; }

		[Outlet]
		private NSButton btnPreview { get; set; }

		[Outlet]
		private NSComboBox cmbProjects { get; set; }

		[Outlet]
		private NSBox frmCatBox { get; set; }

		[Outlet]
		private NSImageView imgLogo { get; set; }

		[Outlet]
		private NSScrollView scrCategoryScroll { get; set; }

		public delegate void RedrawEvent();

		public ViewController (IntPtr handle) : base (handle)
		{
			DataStore.Categories = new Dictionary<Category, List<Content>>();

			// The new combo entry is selected at index Projects.Count - 1, which matches the list
			// position of the loaded project only if it was appended last.
			DataStore.onProjectLoad += (Project) => {
				cmbProjects.Add(NSObject.FromObject(Project.Name));
				cmbProjects.SelectItem(DataStore.Projects.Count - 1);
			};

			DataStore.onNewCategory += (Category) => ResetDynamicUI();
			DataStore.onRemoveCategory += (Category) => ResetDynamicUI();
			// Subscribed on a static event, so each controller instance stays registered with
			// TriggerRedraw.
			redrawCall += new RedrawEvent(() => { Resetcmb(); ResetDynamicUI(); });

			Logger.Info("SparkleUrl: " + SUUpdater.SharedUpdater.FeedURL);
			SUUpdater.SharedUpdater.CheckForUpdatesInBackground();


		}
		[Action("checkUpdates:")]
		public void checkUpdates(NSObject sender) { SUUpdater.SharedUpdater.CheckForUpdates(sender); }

		public static event RedrawEvent redrawCall;
		/// <summary>
		/// Lets other code that has no reference to this controller repopulate the combo box and
		/// rebuild the grid; does nothing when no handler is attached.
		/// </summary>
		public static void TriggerRedraw() {
			Logger.Debug("Redraw Triggered");
			if(redrawCall != null) redrawCall();
		}

		public override void ViewDidLoad ()
		{
			base.ViewDidLoad ();

		}


		public override NSObject RepresentedObject {
			get {
				return base.RepresentedObject;
			}
			set {
				base.RepresentedObject = value;
			}
		}

		public void AddCategoryButton(string CategoryName, string ProjectID)
		{
			// Buttons that fit in one row, after 75 points of margin: a 595-point-wide scroll view
			// gives (595-75)/130 = 4.
			int maxDIV = Convert.ToInt32((scrCategoryScroll.Frame.Width - 75) / 130);

			if (!DynamicUIElements.ContainsKey(CategoryName))
			{
				var category = DataStore.Categories.Keys.First(cat => cat.Name.Equals(CategoryName) && cat.ProjectID == ProjectID);

				var row = CategoryCount / maxDIV;
				// Both branches yield the same value. With maxDIV 4, the sixth button
				// (CategoryCount 5) lands at row 1, column 1, i.e. x 130, y 35.
				var column = CategoryCount >= maxDIV ? CategoryCount % maxDIV : CategoryCount;

				var CategoryButton = new NSButton(new CGRect(column * 130, row * 35, 130, 40))
				{
					Title = ViewHelper.TruncateString(CategoryName, 12) +
							" (" + DataStore.Categories.FirstOrDefault(cat => cat.Key.Name.Equals(CategoryName) && cat.Key.ProjectID == ProjectID).Value.Count + ")"
				};
				var HighlightBox = new NSBox(new CGRect(column * 130, row * 35, 130, 35))
				{
					Title = ""
				};
				HighlightBox.BoxType = NSBoxType.Custom;

				CategoryButton.Target = CategoryButton.Self;
				CategoryButton.Activated += (sender2, e) =>
				{
					Capture(CategoryName);
					ResetDynamicUI();
				};

				container.AddSubview(HighlightBox);
				container.AddSubview(CategoryButton);
				// The container grows by 40 points per row while rows are spaced 35 apart, so the
				// last button's 40-point height fits.
				container.Frame = new CGRect(0, 0, 2400, (1 + row) * 40);

				// A colour that fails to parse is logged and the button keeps its default look;
				// both views are already added either way.
				if (category.Colour != null && !string.IsNullOrEmpty(category.Colour))
				{
					try
					{
						var cc = CalroRo.Helpers.RGBA.ParseString(category.Colour).ToNSColor();
						CategoryButton.BezelStyle = NSBezelStyle.Rounded;
						HighlightBox.FillColor = cc;
					}
					catch (Exception e)
					{
						Logger.Error("Failed to Parse Colour String: " + category.Colour + "Caused Exception",e);
					}
				}

				if (row > 1)
				{
					scrCategoryScroll.HasVerticalScroller = true;
				}
				else
				{
					scrCategoryScroll.HasVerticalScroller = false;
				}
				// Kept together so RemoveCategoryButton can pull both views out of the container.
				DynamicUIElements.Add(CategoryName, new List<NSView>(new NSView[]{ CategoryButton, HighlightBox }));

				CategoryCount++;
			}

		}

		public void RemoveCategoryButton(string CategoryName)
		{

			if (DynamicUIElements.ContainsKey(CategoryName))
			{
				foreach (var element in DynamicUIElements[CategoryName])
				{
					element.RemoveFromSuperview();
				}
			}
			DynamicUIElements.Remove(CategoryName);
		}

		public override void ViewDidLayout()
		{
			base.ViewDidLayout();
			// Every layout pass rebuilds the grid, so the column count follows the current
			// scroll-view width.
			ResetDynamicUI();
		}


		public override void ViewWillAppear ()
		{
			base.ViewWillAppear();
			// Any exception here is only logged, and the steps after it are skipped, leaving
			// UIExists false.
			try
			{
				ViewHelper.LockViewMinSize(this);
				ViewHelper.LockViewMaxSize(this, 2350, View.Frame.Height);

				cmbProjects.RemoveAll();

				// Runs before the UI is set up, so a missing or expired license shows the register
				// view first.
				ProcessLicense();
				Logger.Debug("Loading form");

				View.Window.Level = NSWindowLevel.Floating;
				View.Window.BackgroundColor = NSColor.DarkGray;
				// Must be set before ResetDynamicUI so the buttons added to the container appear
				// in the scroll view.
				scrCategoryScroll.DocumentView = container;


				cmbProjects.SelectionChanged += (sender, e) =>
				{
					if (cmbProjects.Count > 0)
					{
						ResetDynamicUI();
						// CurrentProject is looked up by display name and is later read by Capture
						// and by both image handlers.
						CurrentProject = DataStore.Projects.FirstOrDefault(p => p.Name.Equals(cmbProjects.SelectedValue.ToString()));
					}

				};


			    OverlayHelper.StartOverlay();

			    DataStore.OnStartUp();

			    imgLogo.Image = NSImage.ImageNamed ("logo.png");

			    scrCategoryScroll.BackgroundColor = NSColor.DarkGray;
			    scrCategoryScroll.BorderType = NSBorderType.NoBorder;
			    scrCategoryScroll.HasHorizontalScroller = false;
			    scrCategoryScroll.HasVerticalScroller = false;

			    ResetDynamicUI();
			    UIExists = true;

				Logger.Debug("Setting previous project id");
				CheckReferenceStyles();
				SyncManager.StartAutoSync();
				Logger.Debug("Form finished loading");
			}
			catch (Exception e)
			{
				Logger.Error("ViewWillAppear() - Error: " + e.Message);
			}

		}

		void CheckReferenceStyles()
		{
			// A reference format with no '<' is treated as the old style and replaced with the
			// defaults.
			if(!DataStore.settings.ReferenceFormat.Contains("<"))
			{
				Logger.Warn("CheckReferenceStyles() Old format detected. Value: " + DataStore.settings.ReferenceFormat);
				ReferenceHelper.SetFormats(ReferenceHelper.GetDefault());
			}
		}

		void Window_DidEndLiveResize (object sender, EventArgs e)
		{

		}

		void ProcessLicense()
		{

			// The expiry date is refreshed first so the days-remaining check below reads current
			// data.
			CalroRo.Helpers.LicenseHelper.UpdateLicenseExpiryDate();
			// If no registry key is found, cancel the method and ask for a license
			if (!CalroRo.Helpers.LicenseHelper.UpdateRegistry())
			{
				Logger.Debug("ProcessLicense() - No license found");
				RegisterView X = Storyboard.InstantiateControllerWithIdentifier("RegisterView") as RegisterView;
				PresentViewControllerAsModalWindow(X);
			}
			else
			{
				var daysRemaining = Convert.ToInt32(CalroRo.Helpers.RegistryHelper.GetRegDaysRemaining());
				// Zero counts as expired as well as negative values.
				if (!(daysRemaining > 0))
				{
					Logger.Debug("ProcessLicense() - No days left on current license");
					var alert = new NSAlert()
					{
						MessageText = "License has expired. Please re-licenses to continue using this application.",
						AlertStyle = NSAlertStyle.Critical
					};
					alert.AddButton("OK");
					alert.RunModal();
					RegisterView X = Storyboard.InstantiateControllerWithIdentifier("RegisterView") as RegisterView;
					PresentViewControllerAsModalWindow(X);

				}
			}
		}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();

			// The guard keeps the accessibility probe to one run per instance even if AwakeFromNib
			// is called again.
			if (!started)
			{
				var _windowLib = new CalroRo.Helpers.MacWindowLib();
				_windowLib.FlipApp();
				_windowLib.ClearLastError();
				_windowLib.GetWindowTitle();
				// The window-title read after clearing the last error acts as a probe; error text
				// containing "(-1719)" triggers the assistive-access alert.
				if (_windowLib.GetLastError().Contains("(-1719)"))
				{
					_windowLib.FlipApp();
					var alert = new NSAlert
					{
						MessageText = "Assistive Access exception: please make sure this app is turned on in security and privacy",
						AlertStyle = NSAlertStyle.Critical
					};
					alert.AddButton("OK");
					alert.AddButton("Open Privacy Settings");
					var x = alert.RunModal();
					// 1001 is the return code of the second button added, "Open Privacy Settings".
					if (x == 1001)
					{
						var w = new NSWorkspace();
						w.OpenFile("/System/Library/PreferencePanes/Security.prefPane");
					}
					_windowLib.FlipApp();
					_windowLib.FlipApp();
				}

				started = true;
			}
		}


		public void ResetDynamicUI()
		{
			CategoryCount = 0;

			// Removes from the last key to the first, taking a fresh key list each time, so the
			// dictionary is never changed while it is being enumerated.
			for (int i = DynamicUIElements.Count() - 1; i >= 0; i--)
			{
				RemoveCategoryButton(DynamicUIElements.Keys.ToList()[i]);
			}

			foreach (var cID in DataStore.Categories.Where(cID =>
				cID.Key.ProjectID == DataStore.Projects[Convert.ToInt32(cmbProjects.SelectedIndex)].newId))
			{
				AddCategoryButton(cID.Key.Name, cID.Key.ProjectID);
			}
		}

		public void Resetcmb()
		{
			Logger.Info("Repopulating Project Combo box");
			int index = 0;
			// Remembers the selection before clearing. With 3 projects and index 2, deleting one
			// leaves 2 projects, 2 < 3, so item 0 is selected instead.
			if (cmbProjects.Count > 0) index = (int) cmbProjects.SelectedIndex;
			cmbProjects.RemoveAll();
			foreach (var proj in DataStore.Projects)
			{
				cmbProjects.Add(NSObject.FromObject(proj.Name));
			}
			// Handle creating a new project (projects increase by 1) or deleting (projects decrease by 1)
			if (!(DataStore.Projects.Count() < index + 1)) cmbProjects.SelectItem(index);
			else cmbProjects.SelectItem(0);
		}

		public void Capture(string Category) {
			Logger.Debug ("capture button clicked");


			CalroRo.Helpers.IWindowLib windowLib = new CalroRo.Helpers.MacWindowLib();
			// A null result means nothing was captured and leads to the error alert.
			var result = windowLib.GetSelectedTextFromActiveWindow();
			if (!Equals(result, null))
			{
				Logger.Info ("Capture successful");
				var alert = new NSAlert
				{
					AlertStyle = NSAlertStyle.Informational,
					InformativeText = "Capture was successful",
					MessageText = "Success!"
				};
				alert.Window.Level = NSWindowLevel.Floating;

				// The app is brought to the front only while the modal alert runs, then released.
				NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
				alert.RunModal();
				NSApplication.SharedApplication.ActivateIgnoringOtherApps(false);

				var CapturedContent = new Content
				{
					Data = result.Data,
					Author = "",
					Link = result.Url,
					Added = DateTime.Now,
					Title = result.WindowTitle,
					CategoryID = DataStore.Categories.First(cc => cc.Key.Name.Equals(Category) && cc.Key.ProjectID == CurrentProject.newId).Key.newId,
				};
				// The id returned by the database insert is stored on the item before it is added
				// to the in-memory list.
				CapturedContent.newId = CalroRo.Helpers.DatabaseHelper.Content_Add(CapturedContent.CategoryID,
					CapturedContent.Author, CapturedContent.Data, CapturedContent.Link, CapturedContent.Title);
				// The new item raises that category's count, which the caller's ResetDynamicUI
				// then shows on the button.
				DataStore.Categories.First(s => s.Key.newId == CapturedContent.CategoryID).Value.Add(CapturedContent);
				SyncManager.NeedToSync = true;
			}
			else
			{
				Logger.Info ("Capture failed");
				var alert = new NSAlert
				{
					AlertStyle = NSAlertStyle.Critical,
					InformativeText = "Error occured during capture",
					MessageText = "Error!"
				};
				alert.Window.Level = NSWindowLevel.Floating;

				NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
				alert.RunModal();
				NSApplication.SharedApplication.ActivateIgnoringOtherApps(false);
			}

		}

		[Action("btnCaptureClicked:")]
		private void btnCaptureClicked(NSObject sender)
		{
			var ImageCaptureViewController = Storyboard.InstantiateControllerWithIdentifier("ImageCapture") as ImageCaptureView;
			var ImageProcesssingViewController = Storyboard.InstantiateControllerWithIdentifier("ImageProcessingID") as ImageProcessingView;
			// The processing view gets the current project's id; OnClose rebuilds the grid so the
			// new counts appear.
			ImageProcesssingViewController.CurrentProjectId = CurrentProject.newId;
			ImageProcesssingViewController.OnClose += () => ResetDynamicUI();
			ImageCaptureViewController.SetProcessingView(ImageProcesssingViewController);
			PresentViewControllerAsModalWindow(ImageCaptureViewController);
		}


		[Action("btnExportClick:")]
		private void btnExportClick (Foundation.NSObject sender) {
		}

		[Action("btnImageSnipClicked:")]
		private void btnImageSnipClicked(NSObject sender)
		{

			try
			{

				CalroRo.Helpers.IWindowLib windowLib = new CalroRo.Helpers.MacWindowLib();
				// The bookmark is read before the snip window opens and is handed to each
				// processing view created from a captured image.
				var result = windowLib.GetBookmark();
				var ScanWindowController = new ScanWindowController();
				ScanWindowController.SetProcessingView(null);
				ScanWindowController.OnImageCaptured += (image) =>
				{
					try
					{
						Logger.Debug("ImageSnip_OnImageCaptured() - Got Image");

						Logger.Debug("ImageSnip_OnImageCaptured() - Got Image Size: " + image.Width + "w x " + image.Height + "h");
						var ProcessingView = Storyboard.InstantiateControllerWithIdentifier("ImageProcessingID") as ImageProcessingView;
						ProcessingView.CurrentProjectId = CurrentProject.newId;
						// The snipped image keeps its pixel width and height as its point size.
						var snippedImage = new NSImage(image, new CGSize(image.Width, image.Height));
						ProcessingView.SetImage(snippedImage);
						ProcessingView.SetData(result);
						Logger.Debug("ImageSnip_OnImageCaptured() - Setting image processing view");
						PresentViewControllerAsModalWindow(ProcessingView);
						// Each captured image opens its own processing view, which refreshes the
						// grid when it closes.
						ProcessingView.OnClose += () => ResetDynamicUI();
					}
					catch (Exception e)
					{
						Logger.Error("ImageSnip_OnImageCaptured() Error: " + e.Message,e);
					}
				};

				ScanWindowController.ShowWindow(this);

			}
			catch (Exception e)
			{
				Logger.Error("btnImageSnipClicked() - Error: " + e.Message,e);
			}
		}

		/// <summary>
		/// Disposes each outlet that is set and clears its reference.
		/// </summary>
		void ReleaseDesignerOutlets ()
		{
			if (_btnCategory != null) {
				_btnCategory.Dispose ();
				_btnCategory = null;
			}

			if (btnExport != null) {
				btnExport.Dispose ();
				btnExport = null;
			}

			if (btnPreview != null) {
				btnPreview.Dispose ();
				btnPreview = null;
			}

			if (cmbProjects != null) {
				cmbProjects.Dispose ();
				cmbProjects = null;
			}

			if (frmCatBox != null) {
				frmCatBox.Dispose ();
				frmCatBox = null;
			}

			if (imgLogo != null) {
				imgLogo.Dispose ();
				imgLogo = null;
			}

			if (scrCategoryScroll != null) {
				scrCategoryScroll.Dispose ();
				scrCategoryScroll = null;
			}
		}
	}
}
