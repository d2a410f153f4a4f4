/*
 * Exercises TMCTLComm directly on the profile servers from Stands. Open passes the reported model
 * to a delegate, whose answer decides whether the session stays open. QueryValue parses replies
 * through a TryParse delegate, and ReceiveBlockData reads binary block replies.
 */
using MelviRix.TMCTL;
using Xunit;

namespace MelviRix.Osci.Tests
{
    public class TMCTLCommTests
    {
        [Fact]
        public void Open_HandsTheModelToTheDelegateAndClosesWhenRefused()
        {
            TMCTLComm comm = new TMCTLComm();
            string seen = null;
            // The delegate receives the model name, here DL950; when it returns false, Open
            // returns false and closes the connection, so the later Send fails.
            Assert.False(comm.Open(Stands.Instrument("DL950"), 8, model => { seen = model; return false; }));
            Assert.Equal("DL950", seen);
            Assert.False(comm.Send("*IDN?"));

            // Nothing listens on port 1, so Open fails before the delegate would be asked.
            Assert.False(comm.Open("127.0.0.1,1", 8, model => true));
        }

        [Fact]
        public void QueryValue_LeavesTheValueWhenTheReplyDoesNotParse()
        {
            TMCTLComm comm = new TMCTLComm();
            Assert.True(comm.Open(Stands.Instrument("DL950"), 8, model => true));
            int value = 7;
            Assert.True(comm.Send(":TEST:VALue abc"));
            // When the reply does not parse, QueryValue returns false and leaves the value at 7.
            Assert.False(comm.QueryValue(":TEST:VALue?", int.TryParse, ref value));
            Assert.Equal(7, value);

            Assert.True(comm.Send(":TEST:VALue 42"));
            Assert.True(comm.QueryValue(":TEST:VALue?", int.TryParse, ref value));
            Assert.Equal(42, value);
            comm.Close();
        }

        [Fact]
        public void ReceiveBlockData_ReadsTheWholeBlockInSmallReadsAndItsTerminator()
        {
            TMCTLComm comm = new TMCTLComm();
            Assert.True(comm.Open(Stands.Instrument("SL1000"), 8, model => true));
            byte[] data = null;
            Assert.True(comm.Send(":DATa:FRAW? 1, 0, 1000"));
            // 1000 samples at two bytes each give a 2000-byte block.
            Assert.True(comm.ReceiveBlockData(ref data, 1, 7));
            Assert.Equal(2000, data.Length);

            string idn;
            // The next query gets its own reply, which holds only if the block read consumed
            // everything up to and including the block's terminator.
            Assert.True(comm.QueryValue("*IDN?", out idn));
            Assert.StartsWith("STANDIN,720120", idn);
            comm.Close();
        }
    }
}
