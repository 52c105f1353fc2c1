using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CCHandling;
using ValviVik.ATR.BOL;
using ValviVik.ATR.BOL.Properties;
using ValviVik.ATR.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CCHandling.Tests
{
    /// <summary>
    /// Each test gets its own database, reader file and settings, and the kiosk's log.
    /// </summary>
    public abstract class KioskTest : IDisposable
    {
        protected const string Visa = "%B4111111111111111^DOE/JANE^2812101?";

        protected readonly string Reader = Path.GetTempFileName();
        protected readonly StringWriter Log = new StringWriter();

        protected KioskTest()
        {
            Settings.Default["DatabaseFile"] = Path.GetTempFileName();
            Settings.Default["CardReaderComport"] = Reader;
            Settings.Default["TokenizerUrl"] = "http://localhost:8080";
            Settings.Default["PaymentAuthorization"] = "";
            Settings.Default["MaxCCBatchSpend"] = "";
            Settings.Default["TaxRate1"] = "0.05";
            Settings.Default["TaxRate2"] = "0.02";
            Settings.Default["TaxRate3"] = "0";
            ATRLiteManager.Logger = TextWriter.Synchronized(Log);
        }

        protected CCUser Swipe(string track)
        {
            var before = CCScanHandler.Global.CurrentUser;
            File.AppendAllText(Reader, track + "\n");
            var watch = Stopwatch.StartNew();
            while (CCScanHandler.Global.CurrentUser == before && watch.ElapsedMilliseconds < 10000)
                Thread.Sleep(10);
            return CCScanHandler.Global.CurrentUser;
        }

        public void Dispose()
        {
            CCScanHandler.Global.Dispose();
            CCScanHandler.Global.CurrentUser = null;
        }
    }
}
