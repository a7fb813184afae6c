/*
 * Runs the Excel/CSV conversion for the current application on a background thread and relays its
 * progress and completion to two static callbacks, which the caller sets before starting.
 */
using Alnotor.Warehouse;
using System;
using System.Threading;


namespace Alnotor.MobileSMARTS.Desktop.Frontol
{
    class XlsCsvHelper
    {
        /// <summary>
        /// Constructs an XlsxConverter with a null argument and discards it, ignoring any
        /// exception.
        /// </summary>
        public static void touch()
        {
            try
            {
                new XlsxConverter(null);
            }
            catch { }
        }

        static Synchronizer synchronizer;
        static Thread converterThread;

        /// <summary>
        /// Each call builds a new synchronizer and configures it with the application id, the path
        /// of XlsCsvUtil.EXE in the application's XlsCsv folder, and the two handlers. A false
        /// result from InitSynchronizer ends the call without converting.
        /// </summary>
        internal static void BeginConversion()
        {
            synchronizer = new Synchronizer();
            synchronizer.SelectApp(App.Instance);

            SynchronizerConfigurer synchronizerConfigurer = new SynchronizerConfigurer();
            if (!synchronizerConfigurer.InitSynchronizer(synchronizer, App.Instance.AppId, System.IO.Path.Combine(App.Instance.Folders.XlsCsvFolder, @"XlsCsvUtil.EXE"), ProgressChanged, WorkCompleted))
                return;
            if (synchronizer.DataConverter != null)
            {
                // Removing the handler before adding it keeps exactly one ProgressChanged
                // subscription per converter, even if the handler was already attached.
                synchronizer.DataConverter.ProgressChanged -= ProgressChanged;
                synchronizer.DataConverter.ProgressChanged += ProgressChanged;
            }
            foreach (IDataConverter converter in synchronizer.OutputDataConverters)
            {
                converter.ProgressChanged -= ProgressChanged;
                converter.ProgressChanged += ProgressChanged;
            }
            // One conversion thread at a time: while it runs, later calls set up the synchronizer
            // without running a download.
            if (converterThread == null || !converterThread.IsAlive)
            {
                converterThread = new Thread(synchronizer.Download);
                converterThread.Name = "XlsConverter";
                converterThread.IsBackground = true;
                converterThread.Start();
            }
        }

        private static void ProgressChanged(object sender, ProgressInfo e)
        {
            if (LogAction != null)
                LogAction(e.Message);
        }

        /// <summary>
        /// Logs completion and then calls WorkEnded; either callback may be unset.
        /// </summary>
        private static void WorkCompleted(object sender, WorkCompleteInfo e)
        {
            if (LogAction != null)
                LogAction("Завершено");
            if (WorkEnded != null)
                WorkEnded();
        }

        public static Action<string> LogAction { get; internal set; }
        public static Action WorkEnded { get; internal set; }
    }
}
