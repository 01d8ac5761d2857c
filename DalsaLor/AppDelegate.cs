/*
 * Handles the app's three menu actions: backing up the database into a folder the user picks,
 * exporting the current project's categories to a Word document, and restoring the database from a
 * chosen .psdb file. Backup and restore both go through DalsaLorBackup, while export reads
 * categories from DataStore and the default format from ReferenceHelper. A restore empties
 * DataStore first, then reloads it with OnStartUp and redraws the view whether or not the restore
 * succeeds. The launch and terminate hooks do nothing.
 */
using System;
using System.Linq;

using Foundation;
using AppKit;

using DalsaLor.Helpers;

using CalroRo.Backup;
using log4net;
using CalroRo.Helpers;
using DalsaLor.Models;

namespace DalsaLor
{
	[Register("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{	
		private static readonly ILog Logger = LogManager.GetLogger(typeof(AppDelegate));

		public AppDelegate() {}

		public override void DidFinishLaunching(NSNotification notification)
		{
		}

		public override void WillTerminate(NSNotification notification) {}

		[Action("mnuBackupClicked:")]
		void mnuBackupClicked(NSObject sender)
		{
			Logger.Debug(@"preparing to backup database");

			var winOpen = new NSOpenPanel();

			Logger.Debug(@"Starting native save Panel");

			// Only directories can be chosen, because the backup is written into the selected
			// folder.
			winOpen.CanChooseFiles = false;
			winOpen.CanChooseDirectories = true;
			winOpen.Level = AppKit.NSWindowLevel.Floating;
			winOpen.Prompt = @"Choose Backup Directory";

			// RunModal returns 1 when the user confirms the panel; any other response is treated
			// as a cancel.
			if (winOpen.RunModal() == 1)
			{
				var p = new DalsaLorBackup(winOpen.Url.Path);
				p.BackupDatabase();
			}
			else
				Logger.Debug(@"User clicked Cancel");
		}

		[Action("mnuExportClicked:")]
		void mnuExportClicked(NSObject sender)
		{
            IWordExport wordExport = new MacWordExport();

			if (DataStore.Categories.Count > 0)
			{
				var project = ViewController.CurrentProject;

				if (project != null)
				{
					// Keeps only the categories whose key belongs to the current project by
					// matching ProjectID against newId, and copies them into a new dictionary for
					// the export.
					var dictCat = DataStore.Categories.Where(c => c.Key.ProjectID == project.newId).ToDictionary(t => t.Key, t => t.Value);

                    // Single throws unless exactly one stored reference format is flagged Default,
                    // so the export needs a single default style.
                    var fileDocPath = wordExport.CreateWordDoc(project.Name, dictCat, ReferenceHelper.GetFormats().Single(c => c.Default));
				}				
			}
			
		}

		[Action("mnuRestoreClicked:")]
		void mnuRestoreClicked(NSObject sender)
		{
			var winOpen = new NSOpenPanel();

			Logger.Debug(@"Starting native load Panel");

			winOpen.AllowedFileTypes = new string[] { "psdb" };

			if (winOpen.RunModal() == 1)
			{
				try
				{
					// The in-memory store is emptied before the file is restored, so it must be
					// reloaded afterwards in both outcomes.
					DataStore.ClearStore();

					Logger.Debug(@"user clicked Accept");

					Logger.Debug($"Restoring DB");
					var p = new DalsaLorBackup("");
					p.RestoreDB(winOpen.Url.Path);
                    DataStore.OnStartUp();
                    ViewController.TriggerRedraw();

					NSAlert alert = new NSAlert
					{
						InformativeText = "Database Restored",
                    };
					alert.RunModal();	
				}
				catch (Exception ex)
				{
					Logger.Error(@"Error Restoring backup file", ex);
					// Reloads the store even after a failed restore, so the view is not left
					// showing the store that was emptied above.
					DataStore.OnStartUp();
					ViewController.TriggerRedraw();

                    NSAlert alert = new NSAlert
                    {
                        InformativeText = "Database failed to restore please see logs file",
                    };
                    alert.RunModal();
                }				
			}
			else
				Logger.Debug(@"User clicked Cancel");
		}

		void ReleaseDesignerOutlets()
		{
		}
	}
}
