using System;

namespace ValviVik.ATR.Data
{
    /// <summary>
    /// A swiped card, kept as name, bank id-last four, expiry and the tokenizer's token.
    /// </summary>
    public class CCUser : Table<CCUser>
    {
        public CCUser() : base("CCUserNo")
        {
        }

        public int CCUserNo { get; set; }

        public string CCName { get; set; }

        public string CCNumber { get; set; }

        public DateTime CCExp { get; set; }

        public string Token { get; set; }

        public string CCCardType { get; set; }

        public bool IsValid
        {
            get { return !string.IsNullOrEmpty(CCName) && !string.IsNullOrEmpty(CCNumber) && !string.IsNullOrEmpty(Token); }
        }
    }
}
