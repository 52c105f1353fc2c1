/*
 * Carries one swipe's card data; BankId plus Last4Digits form the stored card number, Exp the
 * expiry month's first day.
 */
using System;

namespace CCHandling
{

    public class CardInfo
    {
        public string EncryptedPayload { get; set; }

        public string BankId { get; set; }

        public string Last4Digits { get; set; }

        public string Name { get; set; }

        public DateTime Exp { get; set; }

        public string CardType { get; set; }
    }
}
