namespace ValviVik.ATR.Data
{
    /// <summary>
    /// A crib bin of the kiosk and the price of an item issued from it.
    /// </summary>
    public class STATION : Table<STATION>
    {
        public STATION() : base("CribBin")
        {
        }

        public string CribBin { get; set; }

        public decimal? IssuePrice { get; set; }
    }
}
