/*
 * Event data reporting whether the receiver configuration sequence ended in success or failure.
 */
using System;

namespace Brimeto.LORVAREL.GNSS
{
    public class ConfigurationCompleteEventArgs : EventArgs
    {
        public bool Succeeded { get; private set; }

        public ConfigurationCompleteEventArgs(bool success)
        {
            Succeeded = success;
        }
    }
}
