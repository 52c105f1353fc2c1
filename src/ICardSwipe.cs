/*
 * Declares a disposable source of card data that raises an event for each swipe.
 */
using System;

namespace CCHandling
{
    public interface ICardSwipe : IDisposable
    {
        event EventHandler<SwipeEventArgs> CardSwipe;
    }
}
