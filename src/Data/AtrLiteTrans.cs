namespace ValviVik.ATR.Data
{
    /// <summary>
    /// One item issued at the kiosk, with the answer of its payment.
    /// </summary>
    public class AtrLiteTrans : Table<AtrLiteTrans>
    {
        public AtrLiteTrans() : base("Id")
        {
        }

        public int Id { get; set; }

        public string Item { get; set; }

        public string Description1 { get; set; }

        public int? Quantity { get; set; }

        public string CribBin { get; set; }

        public int CCUserNo { get; set; }

        public byte? ApprovalStatus { get; set; }

        public string ConfirmationNumber { get; set; }

        public string AuthReferenceCode { get; set; }
    }
}
