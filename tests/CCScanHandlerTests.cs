/*
 * Checks what CCScanHandler does at startup, how a swiped card becomes a stored CCUser, and how
 * the three tax rates make up a price. Each test starts from the clean database and settings that
 * KioskTest provides.
 */
using System;
using ValviVik.ATR.BOL.Properties;
using ValviVik.ATR.Data;
using Xunit;

namespace CCHandling.Tests
{
    public class CCScanHandlerTests : KioskTest
    {
        [Fact]
        public void StartTakesTheNamedAuthorizerAndReportsWhatIsMissing()
        {
            // With PaymentAuthorization left empty, the handler is expected to log the missing
            // portal and fall back to TestPaymentAuthorizer, while the reader file still opens.
            CCScanHandler.Global.Initialize("$");
            Assert.Contains("Payment Authorization Portal Required for Payment Kiosk", Log.ToString());
            Assert.IsType<TestPaymentAuthorizer>(CCScanHandler.Global.PaymentAuthorizer);
            Assert.DoesNotContain("Unable to initialize Card Reader", Log.ToString());
            CCScanHandler.Global.Dispose();

            // The reader now points at a file that does not exist, so startup is expected to log
            // the reader failure but still load the named authorizer.
            Settings.Default["CardReaderComport"] = Reader + ".missing";
            Initialize();
            Assert.IsType<Authorizer>(CCScanHandler.Global.PaymentAuthorizer);
            Assert.Contains("Unable to initialize Card Reader", Log.ToString());
        }

        [Fact]
        public void SwipeGivesOneStoredCardUser()
        {
            CCScanHandler.Global.Initialize("$");
            var user = Swipe(Visa);

            Assert.Equal("DOEJANE", user.CCName);
            // Only the first six digits and the last four are kept, joined by a dash.
            Assert.Equal("411111-1111", user.CCNumber);
            Assert.Equal(new DateTime(2028, 12, 1), user.CCExp);
            Assert.Equal("VISA", user.CCCardType);
            Assert.NotEmpty(user.Token);
            // Swiping the same card again must reuse the stored user rather than add a row.
            Assert.Equal(user.CCUserNo, Swipe(Visa).CCUserNo);
            Assert.Single(CCUser.GetList("", ""));
        }

        [Fact]
        public void PriceWithTaxAddsTheThreeRates()
        {
            var trans = Item(2.50m);
            decimal each, tax;

            // 4 × 2.50 = 10.00. The rates 0.05 + 0.02 + 0 give 0.70 tax, so the total is 10.70.
            Assert.Equal(10.70m, CCScanHandler.Global.CalculatePriceWithTax(trans, out each, out tax));
            Assert.Equal(0.70m, tax);
            Settings.Default["TaxRate2"] = "";
            // A blank rate is not a number, so the calculation is expected to throw rather than
            // treat it as zero.
            Assert.Throws<FormatException>(() => CCScanHandler.Global.CalculatePriceWithTax(trans, out each, out tax));
        }
    }
}
