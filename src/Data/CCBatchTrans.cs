/*
 * Maps rows of the CCBatchTrans table through Table<T>, keyed by Id, so saving with a zero Id
 * takes the next row id.
 */
namespace ValviVik.ATR.Data
{
    /// <summary>
    /// A paid transaction queued for the card batch.
    /// </summary>
    public class CCBatchTrans : Table<CCBatchTrans>
    {
        public CCBatchTrans() : base("Id")
        {
        }

        public int Id { get; set; }

        /// <summary>
        /// Id of the AtrLiteTrans row that this entry pays for.
        /// </summary>
        public int ATRLiteTransID { get; set; }

        public int CCUserNo { get; set; }

        public string ItemNumber { get; set; }

        public string ItemDescription { get; set; }

        public string ReceiptEmailAddress { get; set; }

        public decimal? TotalPrice { get; set; }
    }
}
