using System.Collections.Generic;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Data;

namespace CCHandling.Tests
{
    /// <summary>
    /// Answers with the statuses queued by the test and records what it is asked; an answer other
    /// than Declined carries transaction 7, confirmation "C7" and order "O7".
    /// </summary>
    public class Authorizer : IPaymentAuthorizer
    {
        public readonly Queue<CCAuthArgs.ApprovalStatus> Answers = new Queue<CCAuthArgs.ApprovalStatus>();
        public readonly List<CCUser> Users = new List<CCUser>();
        public readonly List<CCAuthArgs> Voided = new List<CCAuthArgs>();
        public readonly List<CCAuthArgs> Captured = new List<CCAuthArgs>();

        public CCAuthArgs GetAuthorization(CCUser user, CCBatchTrans ccTrans)
        {
            Users.Add(user);
            var args = new CCAuthArgs { Status = Answers.Dequeue() };
            if (args.Status != CCAuthArgs.ApprovalStatus.Declined)
            {
                args.TransactionId = 7;
                args.ConfirmationNumber = "C7";
                args.OrderId = "O7";
            }
            return args;
        }

        public bool VoidPayment(CCAuthArgs authArgs)
        {
            Voided.Add(authArgs);
            return true;
        }

        public bool CaptureTransaction(CCAuthArgs authArgs)
        {
            Captured.Add(authArgs);
            return true;
        }
    }
}
