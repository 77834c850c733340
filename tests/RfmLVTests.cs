/*
 * Tests drive RfmLV, each instance opened on one node number, against the simulated ring in Rfm,
 * and check both the values returned and LastStatusReturn after each call. Rfm keeps its memory
 * and its Board objects in static fields, so state set in one test stays for the next; that is why
 * parallel runs are off and each test keeps to its own nodes and offsets. Blocking event waits run
 * on pool tasks with a ten-second limit, so a lost event fails the test instead of stalling the
 * run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RFM_LabVIEW;
using rfm2gdllstddotnetwrapperglue;
using Xunit;

// Every test shares the one simulated ring; each also keeps to boards and offsets of its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RFM_LabVIEW.Tests
{
    public class RfmLVTests
    {
        private const RFM_STATUS_RETURN OK = RFM_STATUS_RETURN.STATUS_OK;

        [Fact]
        public void OpensBoardsByNumberNameAndDefault()
        {
            RfmLV byNumber = new RfmLV(2);
            Assert.Equal(2, byNumber.NodeID);
            Assert.Equal(3, new RfmLV("\\\\.\\rfm2g3").NodeID);
            Assert.Equal(1, new RfmLV().NodeID);

            // Reopening an existing instance moves it to board 3, and Config then reports node 3.
            byNumber.Open("\\\\.\\rfm2g3");
            Assert.Equal(3, byNumber.Config.NodeID);
            Assert.Equal(OK, byNumber.LastStatusReturn);

            // The test expects null and empty names to throw while LastStatusReturn keeps the OK
            // of the earlier Open.
            Assert.Throws<ArgumentNullException>(() => byNumber.Open(null));
            Assert.Throws<ArgumentNullException>(() => new RfmLV(""));
            Assert.Equal(OK, byNumber.LastStatusReturn);

            // 256 does not fit byte.TryParse in RFMOpen, so the stub returns STATUS_NO_SUCH_BOARD;
            // the instance must stay on node 3.
            Assert.Throws<ArgumentException>(() => byNumber.Open("\\\\.\\rfm2g256"));
            Assert.Equal(RFM_STATUS_RETURN.STATUS_NO_SUCH_BOARD, byNumber.LastStatusReturn);
            Assert.Equal(3, byNumber.Config.NodeID);
        }

        [Fact]
        public void DeviceInfoAgreesWithConfig()
        {
            RfmLV board = new RfmLV(4);
            RFMCONFIG config = board.Config;
            Assert.Equal("\\\\.\\rfm2g4", config.DeviceName);
            Assert.Equal(config.DeviceName, board.DeviceName);
            Assert.Equal(config.NodeID, board.NodeID);
            Assert.Equal(config.BoardID, board.BoardID);
            Assert.Equal(config.Size, board.Size);
            Assert.Equal(config.First, board.First);
            Assert.False(string.IsNullOrEmpty(board.DllVersion));
            Assert.False(string.IsNullOrEmpty(board.DriverVersion));
            Assert.Equal(OK, board.LastStatusReturn);
        }

        [Fact]
        public void DmaAndPioSettingsReadBack()
        {
            RfmLV board = new RfmLV(5);
            board.DMAThreshold = 4096;
            board.DMAByteSwap = true;
            board.PIOByteSwap = true;
            Assert.Equal(4096u, board.DMAThreshold);
            Assert.True(board.DMAByteSwap);
            Assert.True(board.PIOByteSwap);
            board.PIOByteSwap = false;
            Assert.False(board.PIOByteSwap);
            // A second handle on node 5 gets the same Board from Boards[5], so it sees the first
            // handle's settings.
            Assert.True(new RfmLV(5).DMAByteSwap);
        }

        [Fact]
        public void BoardControlReadsBackAndTracksOwnData()
        {
            RfmLV board = new RfmLV(6);
            board.LEDState = true;
            board.DarkOnDarkState = true;
            board.LoopbackState = true;
            Assert.True(board.LEDState);
            Assert.True(board.DarkOnDarkState);
            Assert.True(board.LoopbackState);
            // Board.Transmit starts true, so RFMCheckRingCont returns OK.
            Assert.True(board.TransmitState);
            Assert.True(board.CheckRingCont());

            // With transmit on, the write sets OwnData; ClearOwnData reports it once and then
            // false.
            board.Poke8(0x10, 1);
            Assert.True(board.ClearOwnData());
            Assert.False(board.ClearOwnData());

            // With transmit off, RFMCheckRingCont gives STATUS_RING_BROKEN, and OwnData |=
            // Transmit leaves OwnData false after the poke.
            board.TransmitState = false;
            Assert.False(board.TransmitState);
            Assert.False(board.CheckRingCont());
            board.Poke8(0x10, 1);
            Assert.False(board.ClearOwnData());
        }

        [Fact]
        public void PokeOnOneBoardIsPeekedOnAnother()
        {
            RfmLV writer = new RfmLV(7);
            RfmLV reader = new RfmLV(8);
            writer.Poke8(0x1000, 0xA5);
            writer.Poke16(0x1002, 0xBEEF);
            writer.Poke32(0x1004, 0xDEADBEEF);
            writer.Poke64(0x1008, 0x0123456789ABCDEF);
            Assert.Equal(0xA5, reader.Peek8(0x1000));
            Assert.Equal(0xBEEF, reader.Peek16(0x1002));
            Assert.Equal(0xDEADBEEF, reader.Peek32(0x1004));
            Assert.Equal(0x0123456789ABCDEFul, reader.Peek64(0x1008));
            // Bytes are stored little-endian, so the lowest byte of 0x0123456789ABCDEF, 0xEF, sits
            // at 0x1008.
            Assert.Equal(0xEF, reader.Peek8(0x1008));

            uint size = reader.Size;
            // The 4-byte poke ends exactly at Size; the 8-byte peek needs Size - 4 + 8 = Size + 4
            // bytes, fails with STATUS_OUT_OF_RANGE, and the test expects 0.
            reader.Poke32(size - 4, 0xFFFFFFFF);
            Assert.Equal(0ul, reader.Peek64(size - 4));
            Assert.NotEqual(OK, reader.LastStatusReturn);
        }

        [Fact]
        public void BlockWriteIsReadBack()
        {
            RfmLV board = new RfmLV(9);
            byte[] data = { 9, 8, 7, 6, 5, 4, 3, 2, 1 };
            board.Write(0x2000, data);
            Assert.Equal(OK, board.LastStatusReturn);
            // A different node reads the data because every board shares the one Memory array.
            Assert.Equal(data, new RfmLV(10).Read(0x2000, (uint)data.Length));

            board.Read(board.Size - 4, 8);
            Assert.NotEqual(OK, board.LastStatusReturn);
        }

        [Fact]
        public void LastErrorMsgDescribesTheFailedCall()
        {
            RfmLV board = new RfmLV(11);
            // One byte at offset Size gives Size + 1 > Size, so the write fails out of range.
            board.Write(board.Size, new byte[1]);
            RFM_STATUS_RETURN failed = board.LastStatusReturn;
            Assert.NotEqual(OK, failed);
            string okText = board.ErrorMsg(OK);
            Assert.NotEqual(okText, board.LastErrorMsg());
            Assert.Equal(board.ErrorMsg(failed), board.LastErrorMsg());
        }

        [Fact]
        public async Task EventsAreQueuedCountedCalledBackAndCancelled()
        {
            RfmLV sender = new RfmLV(20);
            RfmLV receiver = new RfmLV(21);
            // EVENT_3 is disabled again, so the send of 300 is dropped and not counted, yet
            // SendEvent still returns OK.
            receiver.EnableEvent(RFMEVENTTYPE.EVENT_2);
            receiver.EnableEvent(RFMEVENTTYPE.EVENT_3);
            receiver.DisableEvent(RFMEVENTTYPE.EVENT_3);
            sender.SendEvent(21, RFMEVENTTYPE.EVENT_2, 100);
            sender.SendEvent(21, RFMEVENTTYPE.EVENT_2, 200);
            sender.SendEvent(21, RFMEVENTTYPE.EVENT_3, 300);
            Assert.Equal(OK, sender.LastStatusReturn);

            RFMEVENTINFO first = WaitFor(receiver);
            Assert.Equal(RFMEVENTTYPE.EVENT_2, first.Type);
            Assert.Equal(100u, first.ExtendedData);
            // RFMSendEvent stamps each event with the sender's node, 20.
            Assert.Equal(20, first.NodeID);
            Assert.Equal(200u, WaitFor(receiver).ExtendedData);
            Assert.Equal(2u, receiver.GetEventCount(RFMEVENTTYPE.EVENT_2));
            Assert.Equal(0u, receiver.GetEventCount(RFMEVENTTYPE.EVENT_3));
            receiver.ClearEventCount(RFMEVENTTYPE.EVENT_2);
            Assert.Equal(0u, receiver.GetEventCount(RFMEVENTTYPE.EVENT_2));

            List<RFMEVENTINFO> received = new List<RFMEVENTINFO>();
            EventCallBack callback = info => received.Add(info);
            // With a callback set, RFMSendEvent calls it on the sender's thread after releasing
            // the lock, so the list holds the event as soon as SendEvent returns.
            receiver.EnableEventCallback(RFMEVENTTYPE.EVENT_4, ref callback);
            sender.SendEvent(21, RFMEVENTTYPE.EVENT_4, 400);
            Assert.Equal(400u, Assert.Single(received).ExtendedData);
            // EVENT_4 stays enabled after the callback is removed, so 500 goes to the queue.
            receiver.DisableEventCallback(RFMEVENTTYPE.EVENT_4);
            sender.SendEvent(21, RFMEVENTTYPE.EVENT_4, 500);
            Assert.Equal(500u, WaitFor(receiver).ExtendedData);
            Assert.Single(received);

            // Opening node 21 again shares the receiver's Board; with no wait under way, the
            // cancel gives STATUS_NO_WAIT.
            RfmLV canceller = new RfmLV(21);
            canceller.CancelWaitForEvent(RFMEVENTTYPE.EVENT_2);
            Assert.NotEqual(OK, canceller.LastStatusReturn);
            Task<RFMEVENTINFO> wait = Task.Run(() => receiver.WaitForEvent());
            // The worker may not yet have set Waiting, so the cancel is retried until it returns
            // OK.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                canceller.CancelWaitForEvent(RFMEVENTTYPE.EVENT_2);
                return canceller.LastStatusReturn == OK;
            }, TimeSpan.FromSeconds(10)));
            await wait.WaitAsync(TimeSpan.FromSeconds(10));
            // The queue is empty here, so the wait ends only by the cancel, with
            // STATUS_WAIT_CANCELLED.
            Assert.NotEqual(OK, receiver.LastStatusReturn);

            // No test opens node 254, so Boards[254] is null and the send gives
            // STATUS_NODE_NOT_OPEN.
            sender.SendEvent(254, RFMEVENTTYPE.EVENT_2, 0);
            Assert.NotEqual(OK, sender.LastStatusReturn);
        }

        /// <summary>
        /// Runs one blocking wait with a ten-second limit and requires it to succeed.
        /// </summary>
        private static RFMEVENTINFO WaitFor(RfmLV board)
        {
            Task<RFMEVENTINFO> wait = Task.Run(() => board.WaitForEvent());
            Assert.True(wait.Wait(TimeSpan.FromSeconds(10)), "WaitForEvent hung");
            Assert.Equal(OK, board.LastStatusReturn);
            return wait.Result;
        }
    }
}
