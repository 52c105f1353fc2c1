/*
 * Reads card swipes from a HID reader on a separate thread and raises CardSwipe with the parsed
 * card details. The constructor starts the reading thread. That thread waits for the device with
 * product id 9488, opens it, and reads input reports until Dispose sets the shared _disposed flag.
 * Each report is cut at its 0x60 marker and split into track 3, 2 and 1 bytes plus a trailing
 * payload. These become a CardInfo holding the hex payload, bank id, last four digits, name and
 * expiry. Any exception ends the thread, and its finally block starts a fresh one unless the
 * object has been disposed.
 */
using System;
using System.Linq;
using System.Text;
using HidSharp;
using System.Threading;
using System.Diagnostics;

namespace CCHandling
{
    public class SpectrumAirSwipe : ICardSwipe, IDisposable
    {
        /// <summary>
        /// Reading begins as soon as the object is built. A swipe read before any handler
        /// subscribes to CardSwipe is dropped, because OnCardSwipe does nothing when the event is
        /// null.
        /// </summary>
        public SpectrumAirSwipe()
		{
            StartReadThread();
        }

        private void StartReadThread()
        {
            // Each call creates a new foreground thread, which keeps the process alive until
            // Dispose lets it finish. The restart in the finally block relies on this same method.
            Thread readThread = new Thread(new ThreadStart(StartReading));
            readThread.Start();
        }

        private void StartReading()
        {
            try
            {
                HidDevice device = null;
                HidDeviceLoader loader = new HidDeviceLoader();
                // Polls with no delay until a device with product id 9488 is present or Dispose is
                // called, so the thread spins while none is attached.
                while (device == null && !_disposed)
                {
                    device = loader.GetDeviceOrDefault(null, 9488, null);
                }
                // Device is still null here only when Dispose was called while waiting.
                if (device == null)
                    return;
                using (HidStream hidStream = device.Open())
                {
                    byte[] inputBuffer = new byte[device.MaxInputReportLength];
                    while (!_disposed)
                    {
                        int bytesRead = 0;
                        try
                        {
                            // A read timeout is caught and the loop continues, which lets the
                            // thread recheck _disposed regularly instead of blocking forever.
                            bytesRead = hidStream.Read(inputBuffer, 0, inputBuffer.Length);
                        }
                        catch (System.TimeoutException)
                        {
                            continue;
                        }
                        if (bytesRead > 0)
                        {
                            // Drops every byte before the first 0x60 marker; if no marker arrives,
                            // frame is empty and the indexing below throws, which reopens the reader.
                            byte[] frame = inputBuffer.SkipWhile(b => b != 0x60).ToArray();

                            // Swapping the bytes makes frame[1] the high byte on a little-endian
                            // host. For example, frame[1]=0x00 and frame[2]=0x20 give a length of
                            // 32.
                            short len = BitConverter.ToInt16(new byte[] { frame[2], frame[1] }, 0);
                            byte[] data = frame.Skip(3).Take(len).ToArray();
                            byte status = data[0];
                            // A report with any other status byte is ignored, and reading
                            // continues with the next report.
                            if (status == 0x84 || status == 0x80)
                            {
                                _ = data[1];
                                // The three lengths are stored in track 3, 2, 1 order, which
                                // matches the order of the track bytes that start at index 7.
                                byte track3Len = data[2];
                                byte track2Len = data[3];
                                byte track1Len = data[4];
                                _ = data[5];
                                _ = data[6];

                                // With lengths 0, 40 and 60, track3 is empty, track2 spans indices
                                // 7–46, track1 spans 47–106, and cardData starts at 107.
                                int start = 7;
                                byte[] track3 = data.Skip(start).Take(track3Len).ToArray();
                                start += track3Len;
                                byte[] track2 = data.Skip(start).Take(track2Len).ToArray();
                                start += track2Len;
                                byte[] track1 = data.Skip(start).Take(track1Len).ToArray();
                                start += track1Len;

                                string ChipData = Encoding.ASCII.GetString(track3);
                                string Track2 = Encoding.ASCII.GetString(track2);
                                string Track1 = Encoding.ASCII.GetString(track1);

                                byte[] cardData = data.Skip(start).ToArray();

                                // Track 1 is %B<card number>^<SURNAME/FIRST>^<YYMM>...?
                                string[] fields = Track1.TrimStart('%', 'B').Split('^');
                                // A short card number, a missing field, non-digit expiry text or a
                                // month outside 1–12 throws here. The outer catch then ends this
                                // thread and a new one is started.
                                CardInfo cardInfo = new CardInfo()
                                {
                                    EncryptedPayload = readP2PEdata(cardData),
                                    BankId = fields[0].Substring(0, 6),
                                    Last4Digits = fields[0].Substring(fields[0].Length - 4),
                                    Name = fields[1].Replace("/", ""),
                                    Exp = new DateTime(2000 + int.Parse(fields[2].Substring(0, 2)), int.Parse(fields[2].Substring(2, 2)), 1)
                                };
                                OnCardSwipe(cardInfo);
                            }

                        }
                    }
                }
            }
            catch (Exception)
            {}
            finally
            {
                // The reader restarts after both errors and normal exits unless the object was
                // disposed.
                if (!_disposed)
                {
                    StartReadThread();
                }
            }
        }

        /// <summary>
        /// Returns as hex the bytes from index 1 up to and including the first 3 after index 0; for
        /// 02 41 03 the result is "4103".
        /// </summary>
        private string readP2PEdata(byte[] array)
        {
            int totalLength = array.Length;
            // An empty payload yields an empty string.
            if (totalLength > 0)
            {
                // The scan starts at index 1, so the byte at index 0 is never checked or copied.
                // If no 3 is found, the loop ends at totalLength; for example, 02 41 42 then
                // yields "4142", and a one-byte array yields "".
                int lengthReadTilSeparator = 1;
                for (; lengthReadTilSeparator < totalLength; lengthReadTilSeparator++)
                {
                    if (array[lengthReadTilSeparator] == 3)
                    {
                        lengthReadTilSeparator++;
                        break;
                    }
                }

                byte[] data = new byte[lengthReadTilSeparator - 1];
                for (int i = 1; i < lengthReadTilSeparator; i++)
                {
                    data[i - 1] = array[i];
                }
                Trace.WriteLine("Returning with encrypted payload");
                string dataString = BitConverter.ToString(data).Replace("-", string.Empty);
                return dataString;
            }
            return string.Empty;
        }

        public event EventHandler<SwipeEventArgs> CardSwipe;
        public void OnCardSwipe(CardInfo info)
        {
            // Copying to a local keeps a handler that unsubscribes after the null check from
            // causing a null call. Handlers run on the reading thread.
            var cardSwipe = CardSwipe;
            if (cardSwipe != null)
                cardSwipe(this, new SwipeEventArgs { Card = info });
        }

        private bool _disposed = false;
        /// <summary>
        /// Dispose only sets the flag. The thread stops after its current read returns or times
        /// out, and the using block then closes the stream.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }
    }
}
