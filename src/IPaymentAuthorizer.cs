/*
 * Declares how a user's card batch transaction is authorized, and how that authorization is later
 * voided or captured.
 */
using ValviVik.ATR.BOL;
using ValviVik.ATR.Data;

namespace CCHandling
{
    public interface IPaymentAuthorizer
    {
        CCAuthArgs GetAuthorization(CCUser user, CCBatchTrans ccTrans);
        bool VoidPayment(CCAuthArgs authArgs);
        bool CaptureTransaction(CCAuthArgs authArgs);
    }
}
