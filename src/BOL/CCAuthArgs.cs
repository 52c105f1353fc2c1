using System.Collections.Generic;
using ValviVik.ATR.Data;

namespace ValviVik.ATR.BOL
{
    /// <summary>
    /// The answer of one authorization, with the transactions that it pays for.
    /// </summary>
    public class CCAuthArgs
    {
        public enum ApprovalStatus : byte
        {
            Approved,
            Declined,
            Voided
        }

        private readonly List<AtrLiteTrans> _transactions = new List<AtrLiteTrans>();

        public int? TransactionId { get; set; }

        public string ConfirmationNumber { get; set; }

        public string OrderId { get; set; }

        public ApprovalStatus Status { get; set; }

        public List<AtrLiteTrans> Transactions { get { return _transactions; } }
    }
}
