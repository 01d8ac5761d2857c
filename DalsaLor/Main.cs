/*
 * Sets up the application's entry point: loads log4net settings from Config/log.config.xml, then
 * adds two size-rolled file logs in code, one for the app and one for sync. Before Cocoa starts it
 * downloads an OCR key from the address in app settings; a WebException is only logged, so the app
 * still starts without a key. NSApplication.Init must run before the bundle version is read and
 * NSApplication.Main starts the event loop.
 */
using System;
using System.IO;
using System.Net;
using Foundation;
using AppKit;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using CalroRo.Backup;
using CalroRo.Helpers;
using DalsaLor.Helpers;

namespace DalsaLor
{
	static class MainClass
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(MainClass));

		static void Main(string[] args)
		{
			log4net.Config.XmlConfigurator.Configure(new FileInfo("Config/log.config.xml"));

			CreateLogger();

			try
			{
				using (WebClient c = new WebClient())
				{
					var ocrKey = c.DownloadString(System.Configuration.ConfigurationManager.AppSettings["OCRKeyAddress"] ?? "http://ocr-keys.example/ocr/ocr.php?app=key");

					// The response is used as the key only if it is not "OK" and contains no
					// space; otherwise OCR_KEY is left unchanged.
					if (ocrKey != "OK" && !ocrKey.Contains(" "))
					{
						OCRSpaceHelper.OCR_KEY = ocrKey;
					}
				}
			}
			catch (WebException ex)
			{
				Logger.Error("Could not fetch OCR key", ex);
			}

			NSApplication.Init();
			Logger.Info($"Starting...");

			Logger.Info($"DalsaLor - v:" + NSBundle.MainBundle.InfoDictionary["CFBundleVersion"].ToString());  

			NSApplication.Main(args);
		}

		private static void CreateLogger()
		{
			RollingFileAppender appLogAppender = new RollingFileAppender();
			appLogAppender.Layout = new PatternLayout("%d [%t] %-5p %c - %m%n");
			appLogAppender.AppendToFile = true;
			// Each log rolls at 10MB and keeps four backups, so at most five files exist per log.
			appLogAppender.RollingStyle = RollingFileAppender.RollingMode.Size;
			appLogAppender.MaxSizeRollBackups = 4;
			appLogAppender.MaximumFileSize = "10MB";
			appLogAppender.StaticLogFileName = true;
			appLogAppender.File = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/Documents/DalsaLor/AppLog.Log";
            appLogAppender.ActivateOptions();

			// Sync Logger
			RollingFileAppender syncLogAppender = new RollingFileAppender();
			// The sync log writes only the message, because SyncHelper adds its own timestamps to
			// each entry.
			syncLogAppender.Layout = new PatternLayout("%m%n");
			syncLogAppender.AppendToFile = true;
			syncLogAppender.RollingStyle = RollingFileAppender.RollingMode.Size;
			syncLogAppender.MaxSizeRollBackups = 4;
			syncLogAppender.MaximumFileSize = "10MB";
			syncLogAppender.StaticLogFileName = true;
			syncLogAppender.File = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/Documents/DalsaLor/Sync.Log";
            syncLogAppender.ActivateOptions();

			// Setup Sync Logger
			var syncLogger = LogManager.GetLogger("SyncLogger");
			// The casts to the hierarchy Logger let the level and appender be set on these named
			// loggers in code.
			var syncHier = (log4net.Repository.Hierarchy.Logger)syncLogger.Logger;
			// INFO lets the Info and Error calls made on the sync logger through.
			syncHier.Level = syncHier.Hierarchy.LevelMap["INFO"];
			syncHier.AddAppender(syncLogAppender);

			// Loggers named after types under the DalsaLor namespace are children of this logger,
			// so their entries reach the app log.
			var dalsalorLogger = LogManager.GetLogger("DalsaLor");
			var dalsalorHier = (log4net.Repository.Hierarchy.Logger)dalsalorLogger.Logger;
			dalsalorHier.Level = dalsalorHier.Hierarchy.LevelMap["DEBUG"];
			dalsalorHier.AddAppender(appLogAppender);

            // Loggers under the CalroRo namespace are sent to the same app log at DEBUG level.
            var calroRoLogger = LogManager.GetLogger("CalroRo");
            var calroRoHier = (log4net.Repository.Hierarchy.Logger)calroRoLogger.Logger;
            calroRoHier.Level = calroRoHier.Hierarchy.LevelMap["DEBUG"];
            calroRoHier.AddAppender(appLogAppender);

            var dalsalorMainLogger = LogManager.GetLogger("DalsaLor");
            var dalsalorMainHier = (log4net.Repository.Hierarchy.Logger)dalsalorMainLogger.Logger;
            dalsalorMainHier.Level = dalsalorMainHier.Hierarchy.LevelMap["DEBUG"];
            dalsalorMainHier.AddAppender(appLogAppender);
        }
	}
}
