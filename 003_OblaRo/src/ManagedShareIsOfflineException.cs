/*
 * Exception carrying the offline ManagedShare, exposed as share and set only by the constructor.
 */
using System;
using Common;

namespace OblaRo
{
    public class ManagedShareIsOfflineException : Exception
    {
        public ManagedShare share { get; private set; }

        public ManagedShareIsOfflineException(ManagedShare managedShare)
        {
            share = managedShare;
        }
    }
}
