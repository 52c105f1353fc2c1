/*
 * A card reader that never raises a swipe and disposes nothing.
 */
using System;

namespace CCHandling
{
    public class TestCardSwipe : ICardSwipe
    {
        public event EventHandler<SwipeEventArgs> CardSwipe;

        public void Dispose()
        {
        }
    }
}
