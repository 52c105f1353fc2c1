/*
 * Base class for the kiosk tests. Each test gets a fresh temporary database and reader file, fixed
 * settings, a captured log, and scripted answers to the kiosk's questions. Helpers start the kiosk
 * with queued authorizer answers, create priced items, and simulate swipes by appending track
 * lines to the reader file. Parallel runs are disabled for the whole assembly because every test
 * rewrites the shared Settings.Default and CCScanHandler.Global.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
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
        /// <summary>
        /// Track 1 swipe lines. The handler is expected to turn them into the names, numbers and
        /// expiry dates asserted in the tests.
        /// </summary>
        protected const string Visa = "%B4111111111111111^DOE/JANE^2812101?";
        protected const string Mastercard = "%B5500000000000004^ROE/RICK^2701101?";

        /// <summary>
        /// GetTempFileName creates the file empty, so the reader can open it at once and sees only
        /// the lines appended later.
        /// </summary>
        protected readonly string Reader = Path.GetTempFileName();
        protected readonly StringWriter Log = new StringWriter();
        protected readonly List<string> Captions = new List<string>();
        protected DialogResult Answer = DialogResult.OK;

        protected KioskTest()
        {
            // A new empty file for each test. Table's schema script builds the tables on first
            // use.
            Settings.Default["DatabaseFile"] = Path.GetTempFileName();
            Settings.Default["CardReaderComport"] = Reader;
            Settings.Default["TokenizerUrl"] = "http://localhost:8080";
            Settings.Default["PaymentAuthorization"] = "";
            Settings.Default["MaxCCBatchSpend"] = "";
            Settings.Default["TaxRate1"] = "0.05";
            Settings.Default["TaxRate2"] = "0.02";
            Settings.Default["TaxRate3"] = "0";
            // Synchronized because the kiosk may log from a thread other than the test's while Log
            // is being read.
            ATRLiteManager.Logger = TextWriter.Synchronized(Log);
            // Records each question's caption and answers with whatever Answer holds, which a test
            // may change partway through.
            CCScanHandler.Global.UserInteractionRequest = (text, caption, buttons, modal) =>
            {
                Captions.Add(caption);
                return Answer;
            };
        }

        /// <summary>
        /// Starts the kiosk with the tests' authorizer, which gives these answers in turn.
        /// </summary>
        protected Authorizer Initialize(params CCAuthArgs.ApprovalStatus[] answers)
        {
            // Naming the tests' Authorizer type makes the handler load it, and the cast below
            // checks that it did. Queue.Dequeue throws once the queued answers run out.
            Settings.Default["PaymentAuthorization"] = typeof(Authorizer).AssemblyQualifiedName;
            CCScanHandler.Global.Initialize("$");
            var authorizer = (Authorizer)CCScanHandler.Global.PaymentAuthorizer;
            foreach (var answer in answers)
                authorizer.Answers.Enqueue(answer);
            return authorizer;
        }

        /// <summary>
        /// A transaction of quantity 4 from a station with this price.
        /// </summary>
        protected AtrLiteTrans Item(decimal price)
        {
            // Every item uses crib bin A1, so a later call with another price replaces A1's price
            // for the next payment.
            var station = STATION.Create();
            station.CribBin = "A1";
            station.IssuePrice = price;
            station.Save();
            var trans = AtrLiteTrans.Create();
            trans.CribBin = "A1";
            trans.Quantity = 4;
            trans.Item = "HAMMER";
            return trans.Save();
        }

        protected CCUser Swipe(string track)
        {
            var before = CCScanHandler.Global.CurrentUser;
            // The newline completes the line, and the reader only acts on whole lines.
            File.AppendAllText(Reader, track + "\n");
            var watch = Stopwatch.StartNew();
            // Waits up to 10 seconds for CurrentUser to change. If nothing arrives, the previous
            // user is returned.
            while (CCScanHandler.Global.CurrentUser == before && watch.ElapsedMilliseconds < 10000)
                Thread.Sleep(10);
            return CCScanHandler.Global.CurrentUser;
        }

        public void Dispose()
        {
            CCScanHandler.Global.Dispose();
            // Cleared so that the next test's Swipe compares against null rather than a user left
            // over from an earlier test.
            CCScanHandler.Global.CurrentUser = null;
        }
    }
}
