/*
 * Contract for types that publish EvoMessageEventArgs through a single event.
 */
using System;

namespace Olfactometer
{
    public interface IEvoMessageProvider
    {
        event EventHandler<EvoMessageEventArgs> EvoMessageEvent;
    }
}
