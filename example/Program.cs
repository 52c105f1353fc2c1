/*
 * Runs the kiosk from the console. It sends the handler's questions to standard input, reports
 * swipes, starts the handler, and then reads commands until input ends. Each buy saves a
 * transaction and asks the manager to pay for it. Void and capture act on the answer from the
 * latest buy, and retry hands every stored batch entry to the uploader's callback.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using CCHandling;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Data;

namespace Example
{
    /// <summary>
    /// Plays the kiosk on the console: questions are answered by the next line typed ("cancel"
    /// cancels), and each line after that is one command.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var handler = CCScanHandler.Global;
            // Any reply other than exactly "cancel" counts as OK, and that includes an empty line.
            handler.UserInteractionRequest = (text, caption, buttons, modal) =>
            {
                Console.WriteLine("{0}: {1}", caption, text);
                return Console.ReadLine() == "cancel" ? DialogResult.Cancel : DialogResult.OK;
            };
            handler.CardSwiped += (sender, e) => Console.WriteLine("Card swiped: " + e.Card.Name);
            // Both callbacks are hooked up before Initialize, so they are already in place when
            // the handler starts.
            handler.Initialize("$");

            // Until a buy makes a payment, void and capture receive null here; a buy that makes no
            // payment also sets this back to null.
            CCAuthArgs last = null;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // The limit of five keeps the rest of the line whole. In "buy A1 2 HAMMER claw
                // hammer", the description is "claw hammer".
                var words = line.Split(new[] { ' ' }, 5, StringSplitOptions.RemoveEmptyEntries);
                var command = words.Length > 0 ? words[0] : string.Empty;
                if (command == "station" && words.Length == 3)
                {
                    var station = STATION.Create();
                    station.CribBin = words[1];
                    // With invariant culture, "2.50" is read the same way on any locale.
                    station.IssuePrice = decimal.Parse(words[2], CultureInfo.InvariantCulture);
                    station.Save();
                }
                else if (command == "buy" && words.Length >= 4)
                {
                    var trans = AtrLiteTrans.Create();
                    trans.CribBin = words[1];
                    trans.Quantity = int.Parse(words[2]);
                    trans.Item = words[3];
                    trans.Description1 = words.Length > 4 ? words[4] : string.Empty;
                    // Save returns the row as stored, with the Id that SQLite assigned, and that
                    // copy is the one paid for.
                    last = ATRLiteManager.Global.AuthorizePayment(new[] { trans.Save() });
                    if (last == null)
                        Console.WriteLine("No payment was made");
                    else
                        Console.WriteLine("{0}, confirmation {1}, order {2}", last.Status, last.ConfirmationNumber, last.OrderId);
                }
                else if (command == "void")
                {
                    ATRLiteManager.Global.VoidPayment(last);
                    Console.WriteLine("Void sent");
                }
                else if (command == "capture")
                {
                    Console.WriteLine("Captured: " + ATRLiteManager.Global.CapturePayment(last));
                }
                else if (command == "retry")
                {
                    // Empty where and order strings select every stored entry, in no set order.
                    var entries = CCBatchTrans.GetList("", "");
                    DataUploader.RetryBatchTrans(entries);
                    Console.WriteLine("Retried {0} batch entries", entries.Count);
                }
                else
                {
                    Console.WriteLine("Commands: station <cribBin> <price>, buy <cribBin> <quantity> <item> [description], void, capture, retry");
                }
            }
            handler.Dispose();
        }
    }
}
