// Does what a LabVIEW program does with the library: opens two boards of the ring, moves data
// and an event between them, and reads the status of a failed call.
using System;
using RFM_LabVIEW;
using rfm2gdllstddotnetwrapperglue;

RfmLV board0 = new RfmLV(0);
RfmLV board1 = new RfmLV(1);
Console.WriteLine("board 0: node {0}, {1} bytes", board0.NodeID, board0.Size);
Console.WriteLine("board 1: node {0}, {1} bytes", board1.NodeID, board1.Size);

board0.Poke32(0x100, 0xCAFE1234);
Console.WriteLine("poked 0xCAFE1234 on board 0, peeked 0x{0:X} on board 1", board1.Peek32(0x100));

board0.Write(0x200, new byte[] { 1, 2, 3, 4, 5 });
Console.WriteLine("wrote 1 2 3 4 5, read back {0}", string.Join(" ", board1.Read(0x200, 5)));

board1.EnableEvent(RFMEVENTTYPE.EVENT_1);
board0.SendEvent(board1.NodeID, RFMEVENTTYPE.EVENT_1, 42);
RFMEVENTINFO info = board1.WaitForEvent();
Console.WriteLine("board 1 received {0} with data {1} from node {2}", info.Type, info.ExtendedData, info.NodeID);

board1.Read(board1.Size - 2, 4);
Console.WriteLine("reading past the end: {0}: {1}", board1.LastStatusReturn, board1.LastErrorMsg());
