/*
 * Event arguments that carry which Pi status changed and its new boolean value, both readonly.
 */
using System;

namespace DortaTix
{
    public class PiStatusEventArgs : EventArgs
    {
        public readonly eStatusChanged StatusChanged;
        public readonly bool Value;

        public PiStatusEventArgs(eStatusChanged tStatusChanged, bool tValue)
        {
            StatusChanged = tStatusChanged;
            Value = tValue;
        }
    }
}
