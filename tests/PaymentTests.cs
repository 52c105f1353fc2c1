using System.IO;
using System.Linq;
using System.Windows.Forms;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Data;
using Xunit;
using Status = ValviVik.ATR.BOL.CCAuthArgs.ApprovalStatus;

namespace CCHandling.Tests
{
    public class PaymentTests : KioskTest
    {
        [Fact]
        public void DeclinedCardIsReplacedByTheNextSwipe()
        {
            var authorizer = Initialize(Status.Declined, Status.Approved);
            var a = Swipe(Visa);
            CCScanHandler.Global.UserInteractionRequest = (text, caption, buttons, modal) =>
            {
                if (caption == "Card Declined")
                    File.AppendAllText(Reader, Mastercard + "\n");
                return DialogResult.OK;
            };

            var result = ATRLiteManager.Global.AuthorizePayment(new[] { Item(2.50m) });

            var b = CCScanHandler.Global.CurrentUser;
            Assert.Equal("ROERICK", b.CCName);
            Assert.Equal(new[] { a.CCUserNo, b.CCUserNo }, authorizer.Users.Select(u => u.CCUserNo));
            Assert.Equal(Status.Approved, result.Status);
            Assert.Equal(b.CCUserNo, AtrLiteTrans.Get(result.Transactions[0].Id).CCUserNo);
            Assert.Equal(b.CCUserNo, CCBatchTrans.GetFirst("", "").CCUserNo);
        }
    }
}
