using System;
using System.Runtime.InteropServices;

namespace FENLERIO.Tests
{
    /// <summary>
    /// Takes a stand-in card off the network for the length of a call, so each driver call on it
    /// fails, as when the device drops out, and then registers it again under the same card id.
    /// </summary>
    internal static class Dropout
    {
        [DllImport("MDASK_Lib.dll")]
        private static extern short MCM_Register_Card(string hostName);

        [DllImport("MDASK_Lib.dll")]
        private static extern short MCM_Release_Card(ushort cardNumber);

        public static void During(string hostName, Action call)
        {
            MCM_Release_Card((ushort)MCM_Register_Card(hostName));
            try
            {
                call();
            }
            finally
            {
                MCM_Register_Card(hostName);
            }
        }
    }
}
