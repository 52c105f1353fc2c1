/*
 * Passes a swiped card; Handled stops CCScanHandler replacing its current user.
 */
using System;

namespace CCHandling
{
    public class SwipeEventArgs : EventArgs
    {
        public CardInfo Card { get; set; }

        public bool Handled { get; set; }
    }
}
