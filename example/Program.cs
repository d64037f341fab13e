/*
 * Scans for devices, prints each one, and then drives the first device found through a finite
 * analog read and a digital write followed by a read back. The analog task gets its channels, rate
 * and sample count before ReadData fills one row per sample and one column per channel, in the
 * order the channels were added. The DO and DI tasks use the same port list, so the values written
 * can be compared with the values read.
 */
using System;

namespace FENLERIO.Example
{
    /// <summary>
    /// 示例：扫描设备，读取一段有限点AI数据，写DO并用DI读回。
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            McmDeviceInfo[] devices = FENLERIODevice.ScanDevices();
            foreach (McmDeviceInfo device in devices)
            {
                Console.WriteLine("{0} {1} {2} {3}", device.ModuleType, device.HostName, device.Ip, device.Mac);
            }
            // Indexing devices[0] throws IndexOutOfRangeException when the scan finds nothing.
            string host = devices[0].HostName;

            var aiTask = new FENLERIOAITask(host);
            aiTask.AddChannel(new[] { 0, 2 }, -10, 10);
            aiTask.SampleRate = 1000;
            aiTask.SamplesToAcquire = 100;
            // The array needs SamplesToAcquire rows and one column for each of the two channels,
            // and 5000 is the timeout passed to the read.
            var data = new double[100, 2];
            aiTask.ReadData(ref data, 5000);
            aiTask.Stop();
            for (int n = 0; n < 100; n += 25)
            {
                Console.WriteLine("sample {0}: AI0 {1:F4} V, AI2 {2:F4} V", n, data[n, 0], data[n, 1]);
            }

            int[] ports = { 0, 1, 2, 3 };
            var doTask = new FENLERIODOTask(host);
            doTask.AddChannel(ports);
            var diTask = new FENLERIODITask(host);
            diTask.AddChannel(ports);
            bool[] written = { true, false, true, true };
            var read = new bool[ports.Length];
            doTask.WriteSinglePoint(written);
            diTask.ReadSinglePoint(ref read);
            Console.WriteLine("DO wrote {0}; DI read {1}", string.Join(" ", written), string.Join(" ", read));
        }
    }
}
