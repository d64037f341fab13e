/*
 * Exercises the analog input task on the scanned devices: channel and rate rules, data layout,
 * continuous buffering, recording to a file, triggers and waiting. Expected values come from
 * Signal, which gives a physical channel's voltage at sample n and its raw code for a range span,
 * so each assertion traces a sample index through the task. Errors are checked by the code carried
 * on JYDriverException, read through Code. Several tests call Start and Stop more than once on one
 * task to show that a later run starts afresh rather than resuming the earlier one.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace FENLERIO.Tests
{
    public class AITaskTests
    {
        private const double Tolerance = 1e-5;

        /// <summary>
        /// Returns the ErrorCode of the thrown JYDriverException; the assertion fails if nothing is
        /// thrown or the type differs.
        /// </summary>
        private static int Code(Action call)
        {
            return Assert.Throws<JYDriverException>(call).ErrorCode;
        }

        /// <summary>
        /// A continuous task on AI0 (±10 V) at 1000 Hz.
        /// </summary>
        private static FENLERIOAITask ContinuousTask()
        {
            var task = new FENLERIOAITask("localhost");
            task.AddChannel(0, -10, 10);
            task.SampleRate = 1000;
            task.Mode = AIMode.Continuous;
            return task;
        }

        [Fact]
        public void ChannelSetupNormalizesRangesAndRates()
        {
            var task = new FENLERIOAITask("localhost");

            // Channel -1 adds all four channels, 0 to 3, and removing -1 takes them all away
            // again.
            task.AddChannel(-1, -10, 10);
            Assert.Equal(new[] { 0, 1, 2, 3 }, task.Channels.Select(c => c.ChannelID));
            task.RemoveChannel(-1);
            Assert.Empty(task.Channels);

            // Asked ranges widen to a supported one: ±1 reads back as ±1.25 and ±2 as ±10.
            task.AddChannel(0, -1, 1);
            task.AddChannel(1, -2, 2);
            Assert.Equal(new[] { -1.25, -10 }, task.Channels.Select(c => c.RangeLow));
            Assert.Equal(new[] { 1.25, 10 }, task.Channels.Select(c => c.RangeHigh));

            // An asked rate of 3000 reads back as 4000.
            task.SampleRate = 3000;
            Assert.Equal(4000, task.SampleRate);
        }

        [Fact]
        public void ChannelSetupRejectsBadInput()
        {
            var task = new FENLERIOAITask("localhost");
            task.AddChannel(0, -10, 10);
            int errorParam = (int)JYDriverExceptionPublic.ErrorParam;

            // These calls are rejected in turn for -11 V, for channel 4 beyond the four channels,
            // for channel 0 added twice, for channel 3 never added, and for rate 0. Single then
            // shows that none of them changed the list.
            Assert.Equal(errorParam, Code(() => task.AddChannel(1, -11, 10)));
            Assert.Equal(errorParam, Code(() => task.AddChannel(4, -10, 10)));
            Assert.Equal(errorParam, Code(() => task.AddChannel(0, -10, 10)));
            Assert.Equal(errorParam, Code(() => task.RemoveChannel(3)));
            Assert.Equal(errorParam, Code(() => task.SampleRate = 0));
            Assert.Single(task.Channels);
        }

        [Fact]
        public void FiniteReadGivesTheSignalInChannelOrder()
        {
            var task = new FENLERIOAITask("localhost");
            // Columns follow the order of AddChannel, so columns 0, 1 and 2 carry physical
            // channels 2, 0 and 1. Span is each column's range width: 20 for ±10 V, and 2.5 for
            // the ±1.25 V that ±1 becomes.
            task.AddChannel(new[] { 2, 0 }, -10, 10);
            task.AddChannel(1, -1, 1);
            task.SampleRate = 1000;
            task.SamplesToAcquire = 100;
            var volts = new double[100, 3];
            var raw = new int[100, 3];
            int[] physical = { 2, 0, 1 };
            double[] span = { 20, 20, 2.5 };

            var unmanaged = new double[300];
            IntPtr block = Marshal.AllocHGlobal(300 * sizeof(double));

            // All three reads take 100 rows from one finite run. The unmanaged block is laid out
            // row by row, so sample n of column k lands at n * 3 + k.
            task.ReadData(ref volts, 5000);
            task.ReadRawData(ref raw, 5000);
            task.ReadData(block, 100, 5000);
            task.Stop();
            Marshal.Copy(block, unmanaged, 0, 300);
            Marshal.FreeHGlobal(block);

            // Worked check: at 1000 Hz, sample 25 is a quarter period of the 10 Hz sine, so
            // physical channel 2 gives 0.25·3 = 0.75 V and channel 0 gives 0.25 V.
            Assert.Equal(0.75, volts[25, 0], Tolerance);
            Assert.Equal(0.25, volts[25, 1], Tolerance);
            for (int n = 0; n < 100; n++)
            {
                for (int k = 0; k < 3; k++)
                {
                    Assert.Equal(Signal.Volts(physical[k], n, 1000), volts[n, k], Tolerance);
                    // Each read continues where the one before it stopped.
                    Assert.Equal(Signal.Code(physical[k], 100 + n, 1000, span[k]), raw[n, k]);
                    Assert.Equal(Signal.Volts(physical[k], 200 + n, 1000), unmanaged[n * 3 + k], Tolerance);
                }
            }

            // A read past the end of a run gives the 512 rows of its one block, and zeros after
            // them, as the managed overloads do.
            var past = new double[600 * 3];
            block = Marshal.AllocHGlobal(past.Length * sizeof(double));
            task.ReadData(block, 600, 5000);
            task.Stop();
            Marshal.Copy(block, past, 0, past.Length);
            Marshal.FreeHGlobal(block);
            // Column 0 of row 511 sits at index 511 * 3 and carries physical channel 2 at sample
            // 511 counted from 0, so this read began a new run rather than continuing the stopped
            // one.
            Assert.Equal(Signal.Volts(2, 511, 1000), past[511 * 3], Tolerance);
            Assert.All(past.Skip(512 * 3), v => Assert.Equal(0, v));
        }

        [Fact]
        public void DeviceDroppingOutEndsTheTaskWithTheDriversError()
        {
            var task = new FENLERIOAITask("sim-mcm204-2");
            task.AddChannel(0, -10, 10);
            task.SampleRate = 1000;
            task.SamplesToAcquire = 2000;
            Exception error = null;
            // Record.Exception keeps whatever WaitUntilDone throws on the waiter thread, so the
            // test thread can check it after Join. The 100 ms sleep lets the wait begin before the
            // device is taken away.
            var waiter = new Thread(() => error = Record.Exception(() => task.WaitUntilDone(10000))) { IsBackground = true };

            task.Start();
            waiter.Start();
            Thread.Sleep(100);
            Dropout.During("sim-mcm204-2", () => Assert.True(waiter.Join(5000)));
            task.Stop();
            // The stand-in's code for a card that is not registered.
            Assert.Equal(-4, Assert.IsType<JYDriverException>(error).ErrorCode);
        }

        [Fact]
        public void ContinuousReadsFollowOnWithoutGap()
        {
            var task = ContinuousTask();
            var first = new double[300, 1];
            var second = new double[300, 1];

            // Reading before Start is rejected as a call-order error.
            Assert.Equal((int)JYDriverExceptionPublic.IncorrectCallOrder, Code(() => task.ReadData(ref first, 100)));
            task.Start();
            // The second read starts at sample 300, so consecutive reads neither lose nor repeat
            // samples.
            task.ReadData(ref first, 5000);
            task.ReadData(ref second, 5000);
            task.Stop();

            for (int n = 0; n < 300; n++)
            {
                Assert.Equal(Signal.Volts(0, n, 1000), first[n, 0], Tolerance);
                Assert.Equal(Signal.Volts(0, 300 + n, 1000), second[n, 0], Tolerance);
            }
        }

        [Fact]
        public void ContinuousBufferWrapsAndReportsOverflow()
        {
            var task = ContinuousTask();
            var block = new double[200, 1];

            task.BufLenInSamples = 100;
            // Start refuses a 100-sample buffer with ErrorParam, and the task stays usable for the
            // next Start.
            Assert.Equal((int)JYDriverExceptionPublic.ErrorParam, Code(task.Start));

            // 600 samples of room: six reads of 200 go round the ring twice.
            task.BufLenInSamples = 600;
            task.Start();
            for (int read = 0; read < 6; read++)
            {
                task.ReadData(ref block, 5000);
                // Row 150 of read r is sample r·200 + 150; for the fifth read (r = 4) that is
                // sample 950.
                Assert.Equal(Signal.Volts(0, read * 200 + 150, 1000), block[150, 0], Tolerance);
            }
            // 600 samples never gather in whole blocks of 256, so the read can only time out.
            var whole = new double[600, 1];
            Assert.Equal((int)JYDriverExceptionPublic.TimeOut, Code(() => task.ReadData(ref whole, 10)));
            // With no reads for 1.5 s at 1000 Hz, about 1500 samples arrive, more than the
            // 600-sample buffer holds, so the next read reports BufferOverflow.
            Thread.Sleep(1500);
            Assert.Equal((int)JYDriverExceptionPublic.BufferOverflow, Code(() => task.ReadData(ref block, 5000)));
            task.Stop();
        }

        [Fact]
        public void RecordWritesTheSignalToAFileOfThisRunOnly()
        {
            string path = Path.GetTempFileName();
            try
            {
                // A finite 1.0 s record at 1000 Hz, whose preview read gives the first 50 samples
                // of the run while it records.
                var task = Recorder(path, 1.0);
                var preview = new double[50, 1];
                task.Start();
                task.GetRecordPreviewData(ref preview, 50, 5000);
                Assert.True(task.WaitUntilDone(5000));
                // The reported length may exceed the asked second, and the file must then hold
                // exactly length × 1000 samples.
                double length = WaitForRecord(task);
                task.Stop();

                Assert.True(length >= 1.0);
                for (int n = 0; n < 50; n++)
                {
                    Assert.Equal(Signal.Volts(0, n, 1000), preview[n, 0], Tolerance);
                }
                // Each sample is one 4-byte raw code for the ±10 V range, so it is checked with a
                // span of 20.
                int[] codes = ReadCodes(path);
                Assert.Equal((int)Math.Round(length * 1000), codes.Length);
                for (int n = 0; n < codes.Length; n++)
                {
                    Assert.Equal(Signal.Code(0, n, 1000, 20), codes[n]);
                }

                // A shorter record to the same path must leave only its own samples, so the file
                // is replaced rather than appended to.
                var shorter = Recorder(path, 0.1);
                shorter.Start();
                double shorterLength = WaitForRecord(shorter);
                shorter.Stop();
                Assert.True(shorterLength < length);
                Assert.Equal((int)Math.Round(shorterLength * 1000), ReadCodes(path).Length);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void RecordReportsAFileThatCannotBeClosed()
        {
            // The file takes every write into its buffer, and fails the flush when it is closed.
            var task = Recorder("/dev/full", 0.5);
            task.Start();
            var error = Record.Exception(() =>
            {
                for (int i = 0; i < 500; i++)
                {
                    // Polling the status is where the failed close surfaces, as InterError. 500
                    // polls 10 ms apart give the 0.5 s record about 5 s.
                    task.GetRecordStatus(out double length, out bool done);
                    Thread.Sleep(10);
                }
            });
            task.Stop();
            Assert.Equal((int)JYDriverExceptionPublic.InterError, Assert.IsType<JYDriverException>(error).ErrorCode);
        }

        private static FENLERIOAITask Recorder(string path, double seconds)
        {
            var task = new FENLERIOAITask("localhost");
            task.AddChannel(0, -10, 10);
            task.SampleRate = 1000;
            task.Mode = AIMode.Record;
            task.Record.FilePath = path;
            task.Record.Mode = RecordMode.FiniteLength;
            task.Record.Length = seconds;
            return task;
        }

        private static double WaitForRecord(FENLERIOAITask task)
        {
            // Up to 500 polls 10 ms apart, about 5 s, before giving up with TimeoutException.
            for (int i = 0; i < 500; i++)
            {
                task.GetRecordStatus(out double length, out bool done);
                if (done)
                {
                    return length;
                }
                Thread.Sleep(10);
            }
            throw new TimeoutException("The record did not finish.");
        }

        private static int[] ReadCodes(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // Bytes are read as native-endian 32-bit ints, and a trailing partial int is ignored.
            var codes = new int[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, codes, 0, codes.Length * 4);
            return codes;
        }

        [Fact]
        public void TriggersSetWhereTheRunBegins()
        {
            var task = ContinuousTask();
            // With the condition left at its default, the run starts on a rising crossing of 0.1
            // V, so the first sample lies between 0.1 and 0.12 and the next one is higher.
            task.Trigger.Type = AITriggerType.Analog;
            task.Trigger.Analog.Level = 0.1;

            double[] rising = FirstTwo(task);
            Assert.InRange(rising[0], 0.1 - Tolerance, 0.12);
            Assert.True(rising[1] > rising[0]);

            // A falling crossing puts the first sample between 0.08 and 0.1, with the next one
            // lower.
            task.Trigger.Analog.Condition = AIAnalogTriggerCondition.Falling;
            double[] falling = FirstTwo(task);
            Assert.InRange(falling[0], 0.08, 0.1 + Tolerance);
            Assert.True(falling[1] < falling[0]);

            // An immediate start takes sample 0 of the sine, which is 0 V.
            task.Trigger.Type = AITriggerType.Immediate;
            Assert.Equal(0, FirstTwo(task)[0], Tolerance);
        }

        /// <summary>
        /// Each call makes its own Start, read and Stop, so every trigger change applies to a fresh
        /// run.
        /// </summary>
        private static double[] FirstTwo(FENLERIOAITask task)
        {
            var buf = new double[2, 1];
            task.Start();
            task.ReadData(ref buf, 5000);
            task.Stop();
            return new[] { buf[0, 0], buf[1, 0] };
        }

        [Fact]
        public void DigitalTriggerHoldsItsLineWhileRunning()
        {
            var task = ContinuousTask();
            task.Trigger.Type = AITriggerType.Digital;
            task.Trigger.Digital.Source = AIDigitalTriggerSource.DIO1;
            var output = new FENLERIODOTask("localhost");
            output.AddChannel(new[] { 1 });

            task.Start();
            Assert.Equal((int)JYDriverExceptionPublic.HardwareResourceReserved,
                Code(() => output.WriteSinglePoint(new[] { true })));
            task.Stop();
            output.WriteSinglePoint(new[] { true });
        }

        [Fact]
        public void WaitUntilDoneReturnsWhenAnotherThreadStops()
        {
            var task = ContinuousTask();
            task.Start();
            task.Stop();
            // The first run's end must not end a wait on the second.
            task.Start();
            Assert.False(task.WaitUntilDone(100));

            bool done = false;
            // WaitUntilDone(-1) waits without a limit. IsAlive after 200 ms shows it stays blocked
            // until Stop on the test thread ends it.
            var waiter = new Thread(() => done = task.WaitUntilDone(-1));
            waiter.Start();
            Thread.Sleep(200);
            Assert.True(waiter.IsAlive);
            task.Stop();
            Assert.True(waiter.Join(5000));
            Assert.True(done);
        }
    }
}
