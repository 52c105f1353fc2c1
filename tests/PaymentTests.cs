/*
 * Drives ATRLiteManager's payment delegates end to end against the tests' Authorizer: approval,
 * refusal, the batch spending limit, void and capture, retries of batch entries, and replacing a
 * declined card. The queued answers must match the number of authorizations each test causes,
 * because an extra call empties the queue and throws. Totals follow the 5% and 2% rates set by
 * KioskTest unless a test zeros them.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ValviVik.ATR.BOL;
using ValviVik.ATR.BOL.Properties;
using ValviVik.ATR.Data;
using Xunit;
using Status = ValviVik.ATR.BOL.CCAuthArgs.ApprovalStatus;

namespace CCHandling.Tests
{
    public class PaymentTests : KioskTest
    {
        [Fact]
        public void ApprovedPaymentIsSavedWithItsBatchEntry()
        {
            Initialize(Status.Approved);
            var user = Swipe(Visa);
            var trans = Item(2.50m);
            // Has no crib bin or item. It is expected back with the result but gets no batch entry
            // of its own.
            var other = AtrLiteTrans.Create().Save();

            var result = ATRLiteManager.Global.AuthorizePayment(new[] { trans, other });

            Assert.Equal(new[] { trans, other }, result.Transactions);
            var saved = AtrLiteTrans.Get(trans.Id);
            Assert.Equal(user.CCUserNo, saved.CCUserNo);
            Assert.Equal((byte)Status.Approved, saved.ApprovalStatus);
            Assert.Equal("C7", saved.ConfirmationNumber);
            Assert.Equal("O7", saved.AuthReferenceCode);
            var batch = CCBatchTrans.GetList("", "").Single();
            Assert.Equal(trans.Id, batch.ATRLiteTransID);
            Assert.Equal(user.CCUserNo, batch.CCUserNo);
            // Four items at 2.50 make 10.00; 7% tax brings it to 10.70.
            Assert.Equal(10.70m, batch.TotalPrice);
        }

        [Fact]
        public void NoCardZeroPriceOrCancelMakesNoPayment()
        {
            var authorizer = Initialize();
            // No card has been swiped, so no payment is made and no question is asked.
            Assert.Null(ATRLiteManager.Global.AuthorizePayment(new[] { Item(2.50m) }));
            Swipe(Visa);
            // A zero price also ends the payment before any confirmation.
            Assert.Null(ATRLiteManager.Global.AuthorizePayment(new[] { Item(0m) }));
            Assert.Empty(Captions);
            Answer = DialogResult.Cancel;
            // Only this call reaches "Confirm Payment", and the Cancel answer stops it before the
            // authorizer is called.
            Assert.Null(ATRLiteManager.Global.AuthorizePayment(new[] { Item(2.50m) }));

            Assert.Equal(new[] { "Confirm Payment" }, Captions);
            Assert.Empty(authorizer.Users);
            Assert.Empty(CCBatchTrans.GetList("", ""));
            Assert.All(AtrLiteTrans.GetList("", ""), t => Assert.Null(t.ApprovalStatus));
        }

        [Fact]
        public void VoidedPaymentOverTheBatchLimitIsDeclined()
        {
            // Four answers cover the first call, the second call, and the decline and re-swipe in
            // the third.
            Initialize(Status.Voided, Status.Voided, Status.Declined, Status.Voided);
            var spent = CCBatchTrans.Create();
            spent.CCUserNo = Swipe(Visa).CCUserNo;
            spent.TotalPrice = 90m;
            spent.Save();
            Settings.Default["TaxRate1"] = "0";
            Settings.Default["TaxRate2"] = "0";
            // With the rates zeroed, each item costs 4 × 3.75 = 15. The 90 already batched plus 15
            // makes 105, which is over 100.
            Settings.Default["MaxCCBatchSpend"] = "100";
            CCScanHandler.Global.UserInteractionRequest = (text, caption, buttons, modal) =>
                caption == "Card Declined" ? DialogResult.Cancel : DialogResult.OK;

            // The Voided answer is expected to be refused as over the limit, and Cancel on "Card
            // Declined" ends it with no new entry.
            Assert.Null(ATRLiteManager.Global.AuthorizePayment(new[] { Item(3.75m) }));
            Assert.Single(CCBatchTrans.GetList("", ""));
            Settings.Default["MaxCCBatchSpend"] = "110";
            // The same 105 fits under 110, so the Voided answer comes back and a second entry is
            // stored.
            Assert.Equal(Status.Voided, ATRLiteManager.Global.AuthorizePayment(new[] { Item(3.75m) }).Status);
            Assert.Equal(2, CCBatchTrans.GetList("", "").Count);

            // The card swiped after a decline is held to the limit too.
            var declines = 0;
            // The first decline swipes the same card again and answers OK. The second decline
            // answers Cancel.
            CCScanHandler.Global.UserInteractionRequest = (text, caption, buttons, modal) =>
            {
                if (caption == "Card Declined" && declines++ == 0)
                    File.AppendAllText(Reader, Visa + "\n");
                return declines > 1 ? DialogResult.Cancel : DialogResult.OK;
            };
            // Now 105 is batched, and another 15 makes 120, which is over 110. The re-swiped card
            // is expected to be refused too.
            Assert.Null(ATRLiteManager.Global.AuthorizePayment(new[] { Item(3.75m) }));
            Assert.Equal(2, CCBatchTrans.GetList("", "").Count);
        }

        [Fact]
        public void VoidAndCaptureReachTheAuthorizer()
        {
            var authorizer = Initialize();
            var args = new CCAuthArgs();

            ATRLiteManager.Global.VoidPayment(args);
            Assert.True(ATRLiteManager.Global.CapturePayment(args));

            Assert.Same(args, authorizer.Voided.Single());
            Assert.Same(args, authorizer.Captured.Single());
        }

        [Fact]
        public void RetryCapturesAnsweredEntriesAndSkipsOrphans()
        {
            // Only two answers are queued, which matches the two entries expected to reach the
            // authorizer.
            var authorizer = Initialize(Status.Approved, Status.Declined);
            var user = Swipe(Visa);
            var paid = Item(2.50m);
            var unpaid = Item(2.50m);

            // The first two entries point at a transaction or user that does not exist and are
            // expected to be skipped. The paid entry gets Approved and the unpaid one gets
            // Declined.
            DataUploader.RetryBatchTrans(new[]
            {
                Entry(999, user.CCUserNo), Entry(paid.Id, 999), Entry(paid.Id, user.CCUserNo), Entry(unpaid.Id, user.CCUserNo)
            });

            Assert.Equal(2, authorizer.Users.Count);
            // Only the approved entry is captured.
            Assert.Single(authorizer.Captured);
            var saved = AtrLiteTrans.Get(paid.Id);
            Assert.Equal("C7", saved.ConfirmationNumber);
            Assert.Equal("O7", saved.AuthReferenceCode);
            Assert.Equal((byte)Status.Approved, saved.ApprovalStatus);
            Assert.Null(AtrLiteTrans.Get(unpaid.Id).ConfirmationNumber);
        }

        [Fact]
        public void TestAuthorizerApprovesAboutHalfAndNeverVoidsOrCaptures()
        {
            var authorizer = new TestPaymentAuthorizer();
            // Null user and entry are accepted because this authorizer looks at neither.
            var answers = Enumerable.Range(0, 200).Select(i => authorizer.GetAuthorization(null, null)).ToList();

            // About half of 200 are expected to be approved. The 60 to 140 range leaves room for
            // chance.
            Assert.InRange(answers.Count(a => a.Status == Status.Approved), 60, 140);
            Assert.All(answers.Where(a => a.Status == Status.Approved), a => Assert.True(a.TransactionId.HasValue && !string.IsNullOrEmpty(a.ConfirmationNumber)));
            Assert.False(authorizer.VoidPayment(answers[0]));
            Assert.False(authorizer.CaptureTransaction(answers[0]));
        }

        [Fact]
        public void DeclinedCardIsReplacedByTheNextSwipe()
        {
            // The Visa card is declined, then the swiped Mastercard is approved. The third answer
            // declines Mastercard at the start of the second payment.
            var authorizer = Initialize(Status.Declined, Status.Approved, Status.Declined);
            var a = Swipe(Visa);
            var next = Mastercard;
            // Each decline appends the card held in next as a new swipe and answers OK to keep the
            // payment going.
            CCScanHandler.Global.UserInteractionRequest = (text, caption, buttons, modal) =>
            {
                if (caption == "Card Declined")
                    File.AppendAllText(Reader, next + "\n");
                return DialogResult.OK;
            };

            var result = ATRLiteManager.Global.AuthorizePayment(new[] { Item(2.50m) });

            var b = CCScanHandler.Global.CurrentUser;
            Assert.Equal("ROERICK", b.CCName);
            // The authorizer must have seen the declined card first and the replacement second,
            // and the stored transaction and batch entry carry the replacement's user.
            Assert.Equal(new[] { a.CCUserNo, b.CCUserNo }, authorizer.Users.Select(u => u.CCUserNo));
            Assert.Equal(Status.Approved, result.Status);
            Assert.Equal(b.CCUserNo, AtrLiteTrans.Get(result.Transactions[0].Id).CCUserNo);
            Assert.Equal(b.CCUserNo, CCBatchTrans.GetFirst("", "").CCUserNo);

            // A new card that the tokenizer gives no token for ends the payment.
            next = "%B378282246310005^ROE/ANN^2901101?";
            // The replacement card gets no token, so the second payment is expected to end with
            // nothing paid and no new batch entry.
            CCScanHandler.Global.Tokenizer = new NoToken();
            Assert.Null(ATRLiteManager.Global.AuthorizePayment(new[] { Item(2.50m) }));
            Assert.Single(CCBatchTrans.GetList("", ""));
        }

        private class NoToken : ITokenizer
        {
            public string GetToken(CardInfo card)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds an unsaved batch entry with only the transaction and user set, which is all the
        /// retry test needs.
        /// </summary>
        private static CCBatchTrans Entry(int transId, int userNo)
        {
            var entry = CCBatchTrans.Create();
            entry.ATRLiteTransID = transId;
            entry.CCUserNo = userNo;
            return entry;
        }
    }
}
