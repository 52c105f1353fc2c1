/*
 * Runs card payments at the kiosk through one shared instance. Initialize sets up a card reader
 * that also tokenizes and picks a payment authorizer. It also hands this instance's methods to the
 * manager and uploader as callbacks. Each unhandled swipe becomes the current card user, and every
 * swipe sets a shared event. ApprovePendingPayment prices the first pending transaction, asks the
 * user to confirm, and authorizes on a pool thread while pumping UI messages. After a decline it
 * waits on that event to retry with another card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SecureEntryNETClient;
using ValviVik.ATR.BOL;
using ValviVik.ATR.BOL.Properties;
using ValviVik.ATR.Data;

namespace CCHandling
{
    public class CCScanHandler
    {
        /// <summary>
        /// Set by every swipe in _swipe_CardSwipe and cleared at the start of each decline retry,
        /// so a retry only goes on after a swipe made since that reset.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        private string _currencySymbol;

        /// <summary>
        /// Private so the only instance is the one held by Creator and reached through Global.
        /// </summary>
        private CCScanHandler()
        {
        }

        /// <summary>
        /// Shows a message with a title and buttons and returns the user's choice;
        /// ApprovePendingPayment calls it without a null check, so it has to be assigned before any
        /// payment.
        /// </summary>
        public Func<string, string, MessageBoxButtons, bool, DialogResult> UserInteractionRequest { get; set; }

        public void Initialize(string currencySymbol)
        {
            _currencySymbol = currencySymbol;
            // One PrimesysP2PE object serves as both tokenizer and card reader, so swipes and
            // token requests share one device connection.
            var p2pe = new PrimesysP2PE();
            Tokenizer = p2pe;
            CardSwipe = p2pe;

            // Without a configured authorizer type the kiosk reports an error but still runs,
            // using the random test authorizer.
            if (string.IsNullOrEmpty(Settings.Default.PaymentAuthorization))
            {
                ATRLiteManager.Global.OnErrorMessage("Payment Authorization Portal Required for Payment Kiosk");
                PaymentAuthorizer = new TestPaymentAuthorizer();
            }
            else
            {
                PaymentAuthorizer = InstantiateAuthorizer(Settings.Default.PaymentAuthorization);
            }
            // AuthorizePayment and VoidPayment go through this instance's methods, which read
            // PaymentAuthorizer on each call, while CapturePayment is bound to the authorizer
            // present now and does not follow a later change of the property.
            ATRLiteManager.Global.AuthorizePayment = ApprovePendingPayment;
            ATRLiteManager.Global.VoidPayment = VoidPayment;
            DataUploader.RetryBatchTrans = RetryBatchTranses;
            ATRLiteManager.Global.CapturePayment = PaymentAuthorizer.CaptureTransaction;
        }

        private static IPaymentAuthorizer InstantiateAuthorizer(string type)
        {
            // The setting holds a type name Type.GetType can resolve, assembly-qualified for a
            // type in another assembly; a type that does not implement IPaymentAuthorizer yields
            // null through the as cast.
            var t = Type.GetType(type);
            return Activator.CreateInstance(t) as IPaymentAuthorizer;
        }

        public void Dispose()
        {
            if (CardSwipe != null)
                CardSwipe.Dispose();
        }

        /// <summary>
        /// Returns the single instance held in Creator's static field.
        /// </summary>
        public static CCScanHandler Global { get { return Creator._instance; } }

        /// <summary>
        /// Re-authorizes stored batch entries, skipping any whose transaction or card user can no
        /// longer be loaded. A result counts only with both a transaction id and a confirmation
        /// number; it is then captured, and its confirmation, order id and status are saved on the
        /// transaction.
        /// </summary>
        public void RetryBatchTranses(IEnumerable<CCBatchTrans> retryBatch)
        {
            foreach (var batch in retryBatch)
            {
                var atrTrans = AtrLiteTrans.Get(batch.ATRLiteTransID);
                var ccUser = CCUser.Get(batch.CCUserNo);
                if (atrTrans == null || ccUser == null)
                    continue;

                var authArgs = PaymentAuthorizer.GetAuthorization(ccUser, batch);
                if (authArgs.TransactionId.HasValue && !string.IsNullOrEmpty(authArgs.ConfirmationNumber))
                {
                    PaymentAuthorizer.CaptureTransaction(authArgs);
                    atrTrans.ConfirmationNumber = authArgs.ConfirmationNumber;
                    atrTrans.AuthReferenceCode = authArgs.OrderId;
                    atrTrans.ApprovalStatus = (byte)authArgs.Status;
                    atrTrans = atrTrans.Save();
                }
            }
        }

        /// <summary>
        /// Returns null when no card user is current, the price is zero, the user cancels a prompt,
        /// or no new card arrives after a decline; otherwise returns the final authorization with
        /// all given transactions attached. Only the first transaction is priced and authorized,
        /// and the calling UI thread is blocked while its messages are pumped.
        /// </summary>
        public CCAuthArgs ApprovePendingPayment(IEnumerable<AtrLiteTrans> transes)
        {
            var cc = CurrentUser;
            if (cc == null)
                return null;

            var trans = transes.First();
            var batchTrans = CCBatchTrans.Create();
            batchTrans.ATRLiteTransID = trans.Id;
            batchTrans.CCUserNo = cc.CCUserNo;
            batchTrans.ItemNumber = trans.Item;
            batchTrans.ItemDescription = trans.Description1;
            batchTrans.ReceiptEmailAddress = CurrentEmail;
            decimal taxPerItem, totalTax;
            // taxPerItem receives the untaxed unit issue price, shown as the each price in the
            // prompt, and totalTax the rounded tax on the whole quantity.
            batchTrans.TotalPrice = CalculatePriceWithTax(trans, out taxPerItem, out totalTax);
            if (batchTrans.TotalPrice == 0.0m)
            {
                return null;
            }

            // Placeholder 6 is the currency symbol from Initialize, put before each amount.
            var confirm = 
                string.Format("Do you wish to purchase {0} of\r\nItem:{1}\r\n{4}\r\nat {6}{2:0.00} each\r\nplus {6}{5:0.00} tax\r\nfor a total of {6}{3:0.00}?\r\n\r\nPress OK to confirm or cancel to choose another item",
                trans.Quantity, trans.Item, taxPerItem, batchTrans.TotalPrice, trans.Description1, totalTax, _currencySymbol);
            if (UserInteractionRequest(confirm, "Confirm Payment", MessageBoxButtons.OKCancel, true) == DialogResult.Cancel)
                return null;

            CCAuthArgs authArgs = null;
            // The worker stores the authorization in slot 1 of args and signals the event in slot
            // 0; the UI thread polls every 10 ms and calls DoEvents between polls so the form and
            // progress bar keep updating.
            var waitEvent = new ManualResetEvent(false);
            object[] args = { waitEvent, null };
            ThreadPool.QueueUserWorkItem(state =>
            {
                ATRLiteManager.Global.StartIndefiniteProgressBar("Processing Credit Card Authorization");
                var waitData = state as object[];
                var w = waitData[0] as ManualResetEvent;
                waitData[1] = PaymentAuthorizer.GetAuthorization(cc, batchTrans);
                ATRLiteManager.Global.StopeIndefiniteProgressBar();
                w.Set();
            }, args);
            while (!waitEvent.WaitOne(10)) { Application.DoEvents(); }
            authArgs = args[1] as CCAuthArgs;
            waitEvent.Dispose();

            // A Voided answer is checked against MaxCCBatchSpend: the user's stored batch totals
            // plus this total must not exceed it, else the status becomes Declined. A limit of
            // 100, stored totals of 80 and this total of 25 give 105, so the card is declined. An
            // empty or unparsable setting skips the check.
            if (authArgs.Status == CCAuthArgs.ApprovalStatus.Voided)
            {
                double value;
                if (!string.IsNullOrEmpty(Settings.Default.MaxCCBatchSpend) && double.TryParse(Settings.Default.MaxCCBatchSpend, out value))
                {
                    var batchSpend = CCBatchTrans.GetList("CCUserNo = {0}", "", cc.CCUserNo).Select(c => c.TotalPrice ?? 0.0M).Sum();
                    if (value < (double) (batchSpend + (batchTrans.TotalPrice ?? 0.0M)))
                        authArgs.Status = CCAuthArgs.ApprovalStatus.Declined;
                }
            }
            // Reset returns true when it clears the event, so the loop runs while the status is
            // Declined and each pass starts with the swipe event cleared.
            while (authArgs.Status == CCAuthArgs.ApprovalStatus.Declined && _resetEvent.Reset())
            {
                confirm = "Card Declined.\r\nSwipe another card to continue\r\nor press Cancel to cancel transaction";
                if (UserInteractionRequest(confirm, "Card Declined", MessageBoxButtons.OKCancel, true) == DialogResult.Cancel)
                    return null;

                ATRLiteManager.Global.StartIndefiniteProgressBar("Waiting for card swipe");
                // Waits for up to 1000 polls of 10 ms, about ten seconds plus message handling,
                // for a swipe to set the event.
                for (int c = 1000; !_resetEvent.WaitOne(10) && c > 0; c--)
                {
                    Application.DoEvents();
                }

                // A swipe that leaves no card user, such as one the tokenizer gives no token for,
                // ends the payment as a timeout does.
                if (_resetEvent.WaitOne(10) && CurrentUser != null)
                {
                    cc = CurrentUser;
                    // The batch entry moves to the new card user, so the spend-limit sum and the
                    // saved entry both use that card.
                    batchTrans.CCUserNo = cc.CCUserNo;
                    waitEvent = new ManualResetEvent(false);
                    args = new object[] {waitEvent, null};
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        ATRLiteManager.Global.StartIndefiniteProgressBar("Processing Credit Card Authorization");
                        var waitData = state as object[];
                        var w = waitData[0] as ManualResetEvent;
                        // cc is the card user of the new swipe.
                        waitData[1] = PaymentAuthorizer.GetAuthorization(cc, batchTrans);
                        ATRLiteManager.Global.StopeIndefiniteProgressBar();
                        w.Set();
                    }, args);

                    while (!waitEvent.WaitOne(10))
                    {
                        Application.DoEvents();
                    }
                    authArgs = args[1] as CCAuthArgs;
                    waitEvent.Dispose();
                    // The new card's answer is held to the same spend limit.
                    double limit;
                    if (authArgs.Status == CCAuthArgs.ApprovalStatus.Voided && double.TryParse(Settings.Default.MaxCCBatchSpend, out limit)
                        && limit < (double) (CCBatchTrans.GetList("CCUserNo = {0}", "", cc.CCUserNo).Select(c => c.TotalPrice ?? 0.0M).Sum() + (batchTrans.TotalPrice ?? 0.0M)))
                        authArgs.Status = CCAuthArgs.ApprovalStatus.Declined;
                }
                else
                {
                    ATRLiteManager.Global.StopeIndefiniteProgressBar();
                    return null;
                }
            }

            // The transaction records the result whatever the status, but the batch entry is saved
            // only for Approved or Voided answers, so only those amounts count in later
            // spend-limit sums.
            trans.CCUserNo = cc.CCUserNo;
            trans.ApprovalStatus = (byte) authArgs.Status;
            trans.ConfirmationNumber = authArgs.ConfirmationNumber;
            trans.AuthReferenceCode = authArgs.OrderId;
            trans = trans.Save();
            if (authArgs.Status == CCAuthArgs.ApprovalStatus.Approved || authArgs.Status == CCAuthArgs.ApprovalStatus.Voided)
                batchTrans.Save();

            authArgs.Transactions.AddRange(transes);
            return authArgs;
        }

        /// <summary>
        /// Prices the transaction from its station's issue price: the three tax rates are summed as
        /// fractions, applied to price times quantity, and rounded to cents with Math.Round's
        /// default banker's rounding. Issue price 10.00, quantity 3 and rates 0.05, 0.02 and 0.01
        /// give 30.00 plus 2.40 tax, 32.40 in all. decimal.Parse throws if a rate setting is empty
        /// or not a number.
        /// </summary>
        public decimal CalculatePriceWithTax(AtrLiteTrans trans, out decimal eachPrice, out decimal totalTax)
        {
            var station = STATION.Get(trans.CribBin);
            var settings = Settings.Default;
            var tax1 = decimal.Parse(settings.TaxRate1);
            var tax2 = decimal.Parse(settings.TaxRate2);
            var tax3 = decimal.Parse(settings.TaxRate3);
            eachPrice = station.IssuePrice ?? 0.0M;
            // A missing issue price counts as 0, and a missing quantity makes the whole product 0,
            // which ApprovePendingPayment treats as nothing to charge.
            var price = (station.IssuePrice ?? 0.0M) * trans.Quantity ?? 0;
            totalTax = Math.Round((tax1 + tax2 + tax3) * price, 2);
            price = price + totalTax;
            return price;
        }

        public void VoidPayment(CCAuthArgs args)
        {
            PaymentAuthorizer.VoidPayment(args);
        }

        /// <summary>
        /// Reuses a stored card user matching the name, the BankId-Last4Digits number and the
        /// expiry, otherwise asks the tokenizer and builds a new one. Returns null when no token
        /// comes back, and an unsaved user when the new one fails IsValid.
        /// </summary>
        public CCUser GetToken(CardInfo info)
        {
            var user = CCUser.GetFirst("CCName = {0} AND CCNUMBER = {1} AND CCEXP = {2}", "CCName", info.Name,
                                       string.Format("{0}-{1}", info.BankId, info.Last4Digits), info.Exp);
            if (user == null)
            {
                var token = Tokenizer.GetToken(info);
                if (!string.IsNullOrEmpty(token))
                {
                    user = CCUser.Create();
                    user.CCName = info.Name;
                    user.CCNumber = string.Format("{0}-{1}", info.BankId, info.Last4Digits);
                    user.CCExp = info.Exp;
                    user.Token = token;
                    // PrimesysP2PE's GetToken fills info.CardType as it returns the token, so the
                    // code is read only after that call; codes other than 0, 1 and 2 leave the
                    // type empty.
                    switch (info.CardType)
                    {
                        case "0":
                            user.CCCardType = "VISA";
                            break;
                        case "1":
                            user.CCCardType = "MASTERCARD";
                            break;
                        case "2":
                            user.CCCardType = "AMERICAN EXPRESS";
                            break;
                        default:
                            user.CCCardType = string.Empty;
                            break;

                    }

                    if (user.IsValid)
                        user = user.Save();
                }
            }

            return user;
        }
        
        /// <summary>
        /// Moves the swipe handler from the old reader to the new one, removing it from the new
        /// reader first so assigning the same reader twice does not subscribe it twice.
        /// </summary>
        public ICardSwipe CardSwipe
        {
            get { return _swipe; }
            set
            {
                if (_swipe != null)
                    _swipe.CardSwipe -= _swipe_CardSwipe;
                _swipe = value;
                _swipe.CardSwipe -= _swipe_CardSwipe;
                _swipe.CardSwipe += _swipe_CardSwipe;

            }
        }

        public ITokenizer Tokenizer { get; set; }

        public IPaymentAuthorizer PaymentAuthorizer { get; set; }

        public string CurrentEmail { get; set; }

        public CCUser CurrentUser { get; set; }

        public event EventHandler<SwipeEventArgs> CardSwiped;

        /// <summary>
        /// Runs on the thread that raises the reader's event, the reading thread for PrimesysP2PE.
        /// CardSwiped subscribers see the swipe first and can set Handled to leave CurrentUser
        /// unchanged; the event is set either way, so a waiting decline retry wakes.
        /// </summary>
        private void _swipe_CardSwipe(object sender, SwipeEventArgs e)
        {
            if (CardSwiped != null)
                CardSwiped(sender, e);
            if (!e.Handled)
                CurrentUser = GetToken(e.Card);
            _resetEvent.Set();
        }

        public Func<CCUser, string> ConfirmEmail { get; set; }

        private ICardSwipe _swipe;
        /// <summary>
        /// Holds the single instance; as a nested class it can call the private constructor.
        /// </summary>
        private class Creator
        {
            internal static readonly CCScanHandler _instance = new CCScanHandler();

        }

    }
}
