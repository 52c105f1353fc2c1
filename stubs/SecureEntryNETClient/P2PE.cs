// Stand-in for the encrypting card reader's client library and its tokenization server, neither of
// which can be had here. The reader's line is a text file: each line appended to it is one swipe,
// as ISO 7813 track 1. It does not encrypt, and its tokens are computed here from the card number.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SecureEntryNETClient
{
    public class P2PE
    {
        private static readonly Regex Track1 = new Regex(@"^%B(\d{12,19})\^([^\^]*)\^(\d{4})\d*\?$");

        private readonly string _port;
        private readonly StreamReader _reader;
        private readonly StringBuilder _line = new StringBuilder();
        private readonly ConcurrentDictionary<string, string> _submitted = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Opens the file named by comPort and reads only what is appended after this; a missing
        /// file throws, as a missing reader does.
        /// </summary>
        public P2PE(TextWriter logger, string clientId, string hostName, string port, int vendorId, int productId, string comPort)
        {
            _port = comPort;
            var stream = new FileStream(comPort, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Seek(0, SeekOrigin.End);
            _reader = new StreamReader(stream);
        }

        public string getDeviceSN()
        {
            return "SN-" + Path.GetFileName(_port);
        }

        /// <summary>
        /// The next whole line appended to the file, or null when none comes within timeout
        /// milliseconds.
        /// </summary>
        public DeviceData readDeviceData(int timeout)
        {
            var end = DateTime.Now.AddMilliseconds(timeout);
            do
            {
                int c;
                while ((c = _reader.Read()) >= 0)
                {
                    if (c != '\n')
                    {
                        _line.Append((char)c);
                        continue;
                    }
                    var track = _line.ToString().Trim();
                    _line.Clear();
                    var match = Track1.Match(track);
                    if (!match.Success)
                        return new DeviceData { inError = true };
                    var number = match.Groups[1].Value;
                    return new DeviceData
                    {
                        RoutingNumber = number.Substring(0, 6),
                        LastFourDigits = number.Substring(number.Length - 4),
                        NameOnCard = match.Groups[2].Value,
                        ExpDate = match.Groups[3].Value,
                        Payload = track
                    };
                }
                Thread.Sleep(20);
            } while (DateTime.Now < end);
            return null;
        }

        public string submitP2PE(string sn, string payload)
        {
            var transKey = Guid.NewGuid().ToString();
            _submitted[transKey] = payload;
            return transKey;
        }

        /// <summary>
        /// The token is a hash of the card number; the card type comes from its leading digits.
        /// </summary>
        public TokenResponse getResponse(string transKey)
        {
            string payload;
            if (!_submitted.TryRemove(transKey, out payload))
                return null;
            var number = Track1.Match(payload).Groups[1].Value;
            string token;
            using (var sha = SHA256.Create())
                token = BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(number))).Replace("-", "").Substring(0, 32);
            var prefix = int.Parse(number.Substring(0, 4));
            var cardType = "9";
            if (number[0] == '4')
                cardType = "0";
            else if ((prefix >= 5100 && prefix < 5600) || (prefix >= 2221 && prefix <= 2720))
                cardType = "1";
            else if (prefix / 100 == 34 || prefix / 100 == 37)
                cardType = "2";
            return new TokenResponse { Token = token, CardType = cardType };
        }
    }

    public class DeviceData
    {
        public bool inError { get; set; }

        public string RoutingNumber { get; set; }

        public string LastFourDigits { get; set; }

        public string NameOnCard { get; set; }

        public string ExpDate { get; set; }

        public string Payload { get; set; }
    }

    public class TokenResponse
    {
        public string Token { get; set; }

        public string CardType { get; set; }
    }
}
