/*
 * Sets up application-wide error reporting: at startup the static logger gets the application as
 * its source and two handlers are attached, one for exceptions escaping thread-pool work and one
 * for exceptions on the UI dispatcher. Each handler shows a message box only when the Verbose
 * setting is on, then logs the exception under its own tag.
 */
using System;
using System.Windows;
using Fenrivio.Util;

namespace Fenrivio2
{
	public partial class App : Application
	{
		static Logger logger = new Logger();

		/// <summary>
		/// Subscriptions go straight to the static logger, so listeners receive its entries without
		/// holding the logger itself.
		/// </summary>
		public static event LogHandler Logging
		{
			add    { logger.Logging += value; }
			remove { logger.Logging -= value; }
		}

		protected override void OnStartup (StartupEventArgs e)
		{
			logger.Source = this;

			// hook up some unhandled event catchers so we can do something about them
			ThreadPooling.UnhandledThreadPoolException += ThreadPooling_UnhandledThreadPoolException;
			Current.DispatcherUnhandledException       += Current_DispatcherUnhandledException;

			base.OnStartup (e);
		}

		void ThreadPooling_UnhandledThreadPoolException (Exception ex)
		{
			if (Fenrivio2.Properties.Settings.Default.Verbose)
				// make sure we're told about this
				MessageBox.Show ("An unhandled exception occurred in the thread-pool. " + ex, "Unhandled exception");

			logger.LogError ("GeneralError", ex);
		}
  
		void Current_DispatcherUnhandledException (object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			if (Fenrivio2.Properties.Settings.Default.Verbose)
				// don't swallow the error silently
				MessageBox.Show ("An unhandled exception occurred on the UI dispatcher. " + e.Exception, "Unhandled exception");

			logger.LogError ("UIError", e.Exception);
		}
	}
}
