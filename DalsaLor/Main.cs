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
					var okHosts = c.DownloadString(System.Configuration.ConfigurationManager.AppSettings["OCRKeyAddress"] ?? "http://ocr-keys.example/ocr/ocr.php?app=key");

					if (okHosts != "OK" && !okHosts.Contains(" "))
					{
						OCRSpaceHelper.OCR_KEY = okHosts;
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
			RollingFileAppender ass = new RollingFileAppender();
			ass.Layout = new PatternLayout("%d [%t] %-5p %c - %m%n");
			ass.AppendToFile = true;
			ass.RollingStyle = RollingFileAppender.RollingMode.Size;
			ass.MaxSizeRollBackups = 4;
			ass.MaximumFileSize = "10MB";
			ass.StaticLogFileName = true;
			ass.File = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/Documents/DalsaLor/AppLog.Log";
            ass.ActivateOptions();

			// Sync Logger
			RollingFileAppender app = new RollingFileAppender();
			app.Layout = new PatternLayout("%m%n");
			app.AppendToFile = true;
			app.RollingStyle = RollingFileAppender.RollingMode.Size;
			app.MaxSizeRollBackups = 4;
			app.MaximumFileSize = "10MB";
			app.StaticLogFileName = true;
			app.File = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/Documents/DalsaLor/Sync.Log";
            app.ActivateOptions();

			// Setup Sync Logger
			var syncLogger = LogManager.GetLogger("SyncLogger");
			var syncHier = (log4net.Repository.Hierarchy.Logger)syncLogger.Logger;
			syncHier.Level = syncHier.Hierarchy.LevelMap["INFO"];
			syncHier.AddAppender(app);

			var dalsalorLogger = LogManager.GetLogger("DalsaLor");
			var dalsalorHier = (log4net.Repository.Hierarchy.Logger)dalsalorLogger.Logger;
			dalsalorHier.Level = dalsalorHier.Hierarchy.LevelMap["DEBUG"];
			dalsalorHier.AddAppender(ass);

            var calroRoLogger = LogManager.GetLogger("CalroRo");
            var calroRoHier = (log4net.Repository.Hierarchy.Logger)calroRoLogger.Logger;
            calroRoHier.Level = calroRoHier.Hierarchy.LevelMap["DEBUG"];
            calroRoHier.AddAppender(ass);

            var dalsalorMainLogger = LogManager.GetLogger("DalsaLor");
            var dalsalorMainHier = (log4net.Repository.Hierarchy.Logger)dalsalorMainLogger.Logger;
            dalsalorMainHier.Level = dalsalorMainHier.Hierarchy.LevelMap["DEBUG"];
            dalsalorMainHier.AddAppender(ass);
        }
	}
}
