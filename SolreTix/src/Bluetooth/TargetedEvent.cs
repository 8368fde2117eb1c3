/*
 * Event dispatcher that keeps handlers bound to a Peripheral in a table keyed by that peripheral's
 * Handle, and all other handlers in one general delegate. Invoke calls the handlers for the
 * matching handle first, then the general ones.
 */
using System;
using System.Collections.Generic;

namespace SolreTix.Bluetooth
{
    public class TargetedEvent<T>
    {
        private object _sender;
        private EventHandler<T> _general;
        private Dictionary<ushort, EventHandler<T>> _targeted = new Dictionary<ushort, EventHandler<T>>();

        public TargetedEvent(object sender)
        {
            _sender = sender;
        }

        public void Register(EventHandler<T> handler)
        {
            // Target is the instance behind the delegate, so only instance methods of a Peripheral
            // go into the table; static methods have a null Target and land in the general
            // delegate.
            if(handler.Target is Peripheral peripheral)
            {
                if(_targeted.ContainsKey(peripheral.Handle) == false)
                {
                    _targeted.Add(peripheral.Handle, handler);
                }
                else
                {
                    _targeted[peripheral.Handle] += handler;
                }
            }
            else
            {
                _general += handler;
            }
        }

        public void Unregister(EventHandler<T> handler)
        {
            if(handler.Target is Peripheral peripheral)
            {
                if(_targeted.ContainsKey(peripheral.Handle))
                {
                    // Removes the whole entry for that handle, so every handler registered for the
                    // same Peripheral is dropped, not only this one.
                    _targeted.Remove(peripheral.Handle);
                }
            }
            else
            {
                _general -= handler;
            }
        }

        public void Invoke(ushort handle, T data)
        {
            // Only the low 12 bits are kept, e.g. 0x2040 becomes 0x0040 before the lookup.
            handle &= 0x0FFF;
            if (_targeted.ContainsKey(handle))
            {
                _targeted[handle]?.Invoke(_sender, data);
            }
            _general?.Invoke(_sender, data);
        }
    }

    public class TargetedEvent : TargetedEvent<EventArgs>
    {
        public TargetedEvent(object sender) : base(sender)
        {

        }
        public void Invoke(ushort handle)
        {
            Invoke(handle, new EventArgs());
        }
    }
}
