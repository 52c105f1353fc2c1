/*
 * Drives a card reader and its tokenizing service through the P2PE client. Construction connects
 * to the reader and, on success, starts a thread that keeps reading and raises CardSwipe with
 * parsed card data. GetToken sends a swipe's encrypted payload, with the device serial read at
 * connection time, on a pool thread and waits up to five seconds for a token and card type. If the
 * connection fails, no thread starts and no swipe is raised.
 */
using System;
using System.Threading;
using SecureEntryNETClient;
using ValviVik.ATR.BOL;
using ValviVik.ATR.BOL.Properties;

namespace CCHandling
{
    public class PrimesysP2PE : ICardSwipe, ITokenizer
    {
        /// <summary>
        /// Keeps the reading loop running until Dispose clears it.
        /// </summary>
        private bool _read;
        private Thread _readThread;
        private P2PE _p2pe;
        /// <summary>
        /// Device serial sent with every token request; stays empty when the connection fails.
        /// </summary>
        private string _sn = string.Empty;

        public PrimesysP2PE()
        {
            if (OpenCardReader())
                OpenReadThread();
            else
                ATRLiteManager.Global.OnErrorMessage("Unable to initialize Card Reader.\r\nPayments disabled at this device.");
        }

        private bool OpenCardReader()
        {
            var rv = true;
            try
            {
                var clientId = Settings.Default.TokenizerClientId;
                var port = Settings.Default.CardReaderComport;
                // Host and port both come from TokenizerUrl; an invalid URL throws and is caught
                // below as a failed connection.
                var url = new Uri(Settings.Default.TokenizerUrl);
                var hostName = string.Format("{0}://{1}", url.Scheme, url.Host);
                // A named port connects to that port; an empty port or DEBUG uses the other fixed
                // argument set instead.
                if (!string.IsNullOrEmpty(port) && !string.Equals(port, "DEBUG"))
                    _p2pe = new P2PE(ATRLiteManager.Logger, clientId, hostName, url.Port.ToString(), 0, 0, port);
                else
                    _p2pe = new P2PE(ATRLiteManager.Logger, clientId, hostName, url.Port.ToString(), 2765, 9488, "10");
                _sn = _p2pe.getDeviceSN();
            }
            catch (Exception)
            {
                rv = false;
            }
            return rv;
        }

        private void OpenReadThread()
        {
            _read = true;
            _readThread = new Thread(ContinuousReading);
            _readThread.Start();
        }

        private void ContinuousReading(object state)
        {
            while (_read)
            {
                try
                {
                    var dev = _p2pe.readDeviceData(5000);
                    // Reads with no data, with an error flag, or with no subscriber are dropped.
                    if (dev != null && CardSwipe != null && !dev.inError)
                    {
                        var card = new CardInfo();
                        card.BankId = dev.RoutingNumber;
                        card.EncryptedPayload = dev.Payload;
                        // ExpDate is read as two-digit year then month, so 2709 becomes 1
                        // September 2027; a malformed value throws and the catch below drops the
                        // swipe.
                        card.Exp = new DateTime(2000 + int.Parse(dev.ExpDate.Substring(0, 2)), int.Parse(dev.ExpDate.Substring(2, 2)), 1);
                        // Slashes are removed, so DOE/JANE becomes DOEJANE.
                        card.Name = dev.NameOnCard.Replace("/", "");
                        card.Last4Digits = dev.LastFourDigits;
                        // Raised on this reading thread, so handlers run here and the next read
                        // starts only after they return.
                        CardSwipe(this, new SwipeEventArgs() { Card = card });
                    }
                }
                catch (Exception)
                {}
            }
        }

        public event EventHandler<SwipeEventArgs> CardSwipe;

        /// <summary>
        /// Stops the loop and aborts the reading thread, which may be inside a blocking read.
        /// </summary>
        public void Dispose()
        {
            _read = false;
            if (_readThread != null)
                _readThread.Abort();
        }

        /// <summary>
        /// Returns the token, or an empty string when the work item cannot be queued or nothing
        /// arrives within 5000 ms; the card type is written to card.CardType.
        /// </summary>
        public string GetToken(CardInfo card)
        {
            string payload = string.Empty;
            var autoEvent = new AutoResetEvent(false);
            object[] clientData = { _sn, card.EncryptedPayload, autoEvent, _p2pe, string.Empty, string.Empty };
            if (ThreadPool.QueueUserWorkItem(SubmitToP2PE, clientData))
            {
                autoEvent.WaitOne(5000);
                payload = clientData[4] as string;
                card.CardType = clientData[5] as string;
            }
            return payload;
        }

        /// <summary>
        /// Writes token and card type into slots 4 and 5 of the shared array, then signals even
        /// when there is no response or the tokenizer call fails.
        /// </summary>
        private static void SubmitToP2PE(object state)
        {
            var data = state as object[];
            var sn = data[0] as string;
            var encryptedPayload = data[1] as string;
            var resetEvent = data[2] as AutoResetEvent;
            var p2pe = data[3] as P2PE;
            try
            {
                var transKey = p2pe.submitP2PE(sn, encryptedPayload);
                if (!string.IsNullOrEmpty(transKey))
                {
                    var response = p2pe.getResponse(transKey);
                    if (response != null)
                    {
                        data[4] = response.Token;
                        data[5] = response.CardType;
                    }
                }
            }
            catch (Exception)
            {}
            resetEvent.Set();
        }
    }
}
