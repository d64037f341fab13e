using Xunit;

namespace FENLERIO.Tests
{
    public class DigitalIOTests
    {
        [Fact]
        public void WrittenPortsAreReadBack()
        {
            var output = new FENLERIODOTask("localhost");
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
            // The second device, since a short buffer leaves the DI ports reserved.
            var output = new FENLERIODOTask("sim-mcm204-2");
            var input = new FENLERIODITask("sim-mcm204-2");
            var read = new bool[1];

            Assert.Equal((int)JYDriverExceptionPublic.LineNumError,
                Assert.Throws<JYDriverException>(() => output.AddChannel(new[] { 4 })).ErrorCode);
            Assert.Equal((int)JYDriverExceptionPublic.LineNumError,
                Assert.Throws<JYDriverException>(() => input.AddChannel(new[] { 0, 4 })).ErrorCode);
            Assert.Empty(input.Channels);
            Assert.Equal((int)JYDriverExceptionPublic.IncorrectCallOrder,
                Assert.Throws<JYDriverException>(() => input.ReadSinglePoint(ref read)).ErrorCode);

            input.AddChannel(new[] { 0, 1 });
            Assert.Equal((int)JYDriverExceptionPublic.DIBitLenError,
                Assert.Throws<JYDriverException>(() => input.ReadSinglePoint(ref read)).ErrorCode);
        }
    }
}
