/*
 * Writes digital outputs and reads them back through input tasks on the same ports, and checks how
 * bad port numbers, buffer lengths, call order and driver failures are rejected. The DO and DI
 * tasks on one device share its physical ports, so the value one task writes is what the other
 * reads. A rejected or failed call must leave its ports free for the next call of either task.
 */
using Xunit;

namespace FENLERIO.Tests
{
    public class DigitalIOTests
    {
        [Fact]
        public void WrittenPortsAreReadBack()
        {
            var output = new FENLERIODOTask("localhost");
            // Port 2 is left out, so the port list need not be contiguous; read index k matches
            // the k-th added port.
            output.AddChannel(new[] { 0, 1, 3 });
            var input = new FENLERIODITask("localhost");
            input.AddChannel(new[] { 0, 1, 3 });
            var read = new bool[3];

            output.WriteSinglePoint(new[] { true, false, true });
            input.ReadSinglePoint(ref read);
            Assert.Equal(new[] { true, false, true }, read);

            output.WriteSinglePoint(new[] { false, true, false });
            input.ReadSinglePoint(ref read);
            Assert.Equal(new[] { false, true, false }, read);
        }

        [Fact]
        public void BadPortsBuffersAndCallOrderAreRejected()
        {
            var output = new FENLERIODOTask("sim-mcm204-2");
            var input = new FENLERIODITask("sim-mcm204-2");
            var read = new bool[1];

            Assert.Equal((int)JYDriverExceptionPublic.LineNumError,
                Assert.Throws<JYDriverException>(() => output.AddChannel(new[] { 4 })).ErrorCode);
            // Port 4 fails the whole AddChannel, valid port 0 included, so the input task stays
            // empty.
            Assert.Equal((int)JYDriverExceptionPublic.LineNumError,
                Assert.Throws<JYDriverException>(() => input.AddChannel(new[] { 0, 4 })).ErrorCode);
            Assert.Empty(input.Channels);
            // Reading with no channels added is a call-order error.
            Assert.Equal((int)JYDriverExceptionPublic.IncorrectCallOrder,
                Assert.Throws<JYDriverException>(() => input.ReadSinglePoint(ref read)).ErrorCode);

            input.AddChannel(new[] { 0, 1 });
            // A one-element buffer for two channels is DIBitLenError, and a write of the wrong
            // length fails with the same code.
            Assert.Equal((int)JYDriverExceptionPublic.DIBitLenError,
                Assert.Throws<JYDriverException>(() => input.ReadSinglePoint(ref read)).ErrorCode);
            // A rejected call leaves its ports free for the other task.
            output.AddChannel(new[] { 0, 1 });
            output.WriteSinglePoint(new[] { true, false });
            Assert.Equal((int)JYDriverExceptionPublic.DIBitLenError,
                Assert.Throws<JYDriverException>(() => output.WriteSinglePoint(new[] { true })).ErrorCode);
            read = new bool[2];
            input.ReadSinglePoint(ref read);
            Assert.Equal(new[] { true, false }, read);
        }

        [Fact]
        public void FailedDriverCallsLeaveThePortsFree()
        {
            var output = new FENLERIODOTask("sim-mcm204-2");
            output.AddChannel(new[] { 2 });
            var input = new FENLERIODITask("sim-mcm204-2");
            input.AddChannel(new[] { 2 });
            var read = new bool[1];
            int interError = (int)JYDriverExceptionPublic.InterError;

            // While the device is dropped, the read fails with InterError. The write after it on
            // the same port 2 shows the failed read left the port free.
            Dropout.During("sim-mcm204-2", () =>
                Assert.Equal(interError, Assert.Throws<JYDriverException>(() => input.ReadSinglePoint(ref read)).ErrorCode));
            output.WriteSinglePoint(new[] { true });
            Dropout.During("sim-mcm204-2", () =>
                Assert.Equal(interError, Assert.Throws<JYDriverException>(() => output.WriteSinglePoint(new[] { false })).ErrorCode));
            // Each call reserves its port again, which the failed call of the other task must allow.
            input.ReadSinglePoint(ref read);
        }
    }
}
