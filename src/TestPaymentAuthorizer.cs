/*
 * Authorizes payments at random without contacting any service: about half are approved with a
 * random transaction id and a new GUID confirmation, the rest declined, while voiding and
 * capturing do nothing but return false.
 */
using System;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Data;
using ValviVik.ATR.MachineManagement;

namespace CCHandling
{
    [FriendlyName("Test Authorizer")]
    public class TestPaymentAuthorizer : IPaymentAuthorizer
    {
        private Random r = new Random();

        public CCAuthArgs GetAuthorization(CCUser user, CCBatchTrans ccTrans)
        {
            var args = new CCAuthArgs();
            // Voided is never returned, so the spend limit never applies.
            if (r.NextDouble() < .5)
            {
                args.TransactionId = r.Next();
                args.ConfirmationNumber = Guid.NewGuid().ToString();
                args.Status = CCAuthArgs.ApprovalStatus.Approved;
            }
            else
            {
                args.Status = CCAuthArgs.ApprovalStatus.Declined;
            }

            return args;
        }

        public bool VoidPayment(CCAuthArgs authArgs)
        {
            return false;
        }

        public bool CaptureTransaction(CCAuthArgs authArgs)
        {
            return false;
        }
    }
}
