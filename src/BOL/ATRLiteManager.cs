/*
 * Keeps one process-wide instance. Its three payment delegates are assigned by other code and
 * invoked by callers such as the console driver, and its helpers write status text to the shared
 * Logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ValviVik.ATR.Data;

namespace ValviVik.ATR.BOL
{
    /// <summary>
    /// The kiosk's process-wide manager: it carries the payment callbacks and writes its messages
    /// to Logger.
    /// </summary>
    public class ATRLiteManager
    {
        private static readonly ATRLiteManager _global = new ATRLiteManager();

        public static ATRLiteManager Global { get { return _global; } }

        /// <summary>
        /// Static and replaceable, so tests can send every manager message to a writer of their
        /// own.
        /// </summary>
        public static TextWriter Logger = Console.Out;

        public Func<IEnumerable<AtrLiteTrans>, CCAuthArgs> AuthorizePayment { get; set; }

        public Action<CCAuthArgs> VoidPayment { get; set; }

        public Func<CCAuthArgs, bool> CapturePayment { get; set; }

        public void OnErrorMessage(string message)
        {
            Logger.WriteLine(message);
        }

        public void StartIndefiniteProgressBar(string caption)
        {
            Logger.WriteLine(caption + "...");
        }

        public void StopeIndefiniteProgressBar()
        {
            Logger.WriteLine("Done.");
        }
    }
}
