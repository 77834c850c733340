// Stand-in for the board driver's .NET wrapper, simulating the boards in one process: one ring of
// up to 256 boards, named \\.\rfm2g0 to \\.\rfm2g255, that all see one memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using rfm2gdllstddotnetwrapperglue;

namespace JSRFM_LIB
{
    /// <summary>
    /// A handle on one board of the simulated ring.
    /// </summary>
    public class Rfm
    {
        private const string NamePrefix = "\\\\.\\rfm2g";
        private const byte BoardType = 0x65;
        private const uint MemorySize = 0x100000;
        private const uint FirstOffset = 0;

        /// <summary>
        /// Guards the memory and every board's state, and wakes waiters for events.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly byte[] Memory = new byte[MemorySize];
        private static readonly Board[] Boards = new Board[256];

        private class Board
        {
            public string Name;
            public ushort NodeID;
            public uint DMAThreshold;
            public bool DMAByteSwap, PIOByteSwap, Led, DarkOnDark, Loopback, OwnData;
            public bool Transmit = true;
            public readonly HashSet<RFMEVENTTYPE> Enabled = new HashSet<RFMEVENTTYPE>();
            public readonly Dictionary<RFMEVENTTYPE, EventCallBack> Callbacks = new Dictionary<RFMEVENTTYPE, EventCallBack>();
            public readonly Dictionary<RFMEVENTTYPE, uint> Counts = new Dictionary<RFMEVENTTYPE, uint>();
            public readonly Queue<RFMEVENTINFO> Events = new Queue<RFMEVENTINFO>();
            public bool Waiting, Cancelled;
        }

        private Board _board;

        /// <summary>
        /// Opens the board of that name, sharing it with every other Rfm opened on it.
        /// </summary>
        public RFM_STATUS_RETURN RFMOpen(string deviceName)
        {
            byte node;
            if (deviceName == null || !deviceName.StartsWith(NamePrefix, StringComparison.Ordinal)
                || !byte.TryParse(deviceName.Substring(NamePrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out node))
            {
                return RFM_STATUS_RETURN.STATUS_NO_SUCH_BOARD;
            }
            lock (Sync)
            {
                if (Boards[node] == null)
                {
                    Boards[node] = new Board { Name = NamePrefix + node, NodeID = node };
                }
                _board = Boards[node];
            }
            return RFM_STATUS_RETURN.STATUS_OK;
        }

        /// <summary>
        /// Fills the configuration of the open board.
        /// </summary>
        public RFM_STATUS_RETURN RFMGetConfig(ref RFMCONFIG config)
        {
            return Get(b => new RFMCONFIG { DeviceName = b.Name, NodeID = b.NodeID, BoardID = BoardType, Size = MemorySize, First = FirstOffset }, ref config);
        }

        /// <summary>Device name of the open board.</summary>
        public RFM_STATUS_RETURN RFMDeviceName(ref string name) { return Get(b => b.Name, ref name); }
        /// <summary>Node id of the open board.</summary>
        public RFM_STATUS_RETURN RFMNodeID(ref ushort id) { return Get(b => b.NodeID, ref id); }
        /// <summary>Board type id of the open board.</summary>
        public RFM_STATUS_RETURN RFMBoardID(ref byte id) { return Get(b => BoardType, ref id); }
        /// <summary>Size in bytes of the ring memory.</summary>
        public RFM_STATUS_RETURN RFMSize(ref uint size) { return Get(b => MemorySize, ref size); }
        /// <summary>First usable offset of the ring memory.</summary>
        public RFM_STATUS_RETURN RFMFirst(ref uint first) { return Get(b => FirstOffset, ref first); }
        /// <summary>Version of the stand-in.</summary>
        public RFM_STATUS_RETURN RFMDllVersion(ref string version) { return Get(b => Version, ref version); }
        /// <summary>Version of the stand-in, which is its own driver.</summary>
        public RFM_STATUS_RETURN RFMDriverVersion(ref string version) { return Get(b => Version, ref version); }

        private static string Version { get { return typeof(Rfm).Assembly.GetName().Version.ToString(); } }

        /// <summary>DMA threshold of the open board.</summary>
        public RFM_STATUS_RETURN RFMGetDMAThreshold(ref uint threshold) { return Get(b => b.DMAThreshold, ref threshold); }
        /// <summary>Sets the DMA threshold of the open board.</summary>
        public RFM_STATUS_RETURN RFMSetDMAThreshold(uint threshold) { return Do(b => b.DMAThreshold = threshold); }
        /// <summary>DMA byte swap of the open board.</summary>
        public RFM_STATUS_RETURN RFMGetDMAByteSwap(ref bool swap) { return Get(b => b.DMAByteSwap, ref swap); }
        /// <summary>Sets the DMA byte swap of the open board.</summary>
        public RFM_STATUS_RETURN RFMSetDMAByteSwap(bool swap) { return Do(b => b.DMAByteSwap = swap); }
        /// <summary>PIO byte swap of the open board.</summary>
        public RFM_STATUS_RETURN RFMGetPIOByteSwap(ref bool swap) { return Get(b => b.PIOByteSwap, ref swap); }
        /// <summary>Sets the PIO byte swap of the open board.</summary>
        public RFM_STATUS_RETURN RFMSetPIOByteSwap(bool swap) { return Do(b => b.PIOByteSwap = swap); }
        /// <summary>LED of the open board.</summary>
        public RFM_STATUS_RETURN RFMGetLed(ref bool on) { return Get(b => b.Led, ref on); }
        /// <summary>Sets the LED of the open board.</summary>
        public RFM_STATUS_RETURN RFMSetLed(bool on) { return Do(b => b.Led = on); }
        /// <summary>Dark-on-dark state of the open board.</summary>
        public RFM_STATUS_RETURN RFMGetDarkOnDark(ref bool on) { return Get(b => b.DarkOnDark, ref on); }
        /// <summary>Sets the dark-on-dark state of the open board.</summary>
        public RFM_STATUS_RETURN RFMSetDarkOnDark(bool on) { return Do(b => b.DarkOnDark = on); }
        /// <summary>Transmit state of the open board, on when first opened.</summary>
        public RFM_STATUS_RETURN RFMGetTransmit(ref bool on) { return Get(b => b.Transmit, ref on); }
        /// <summary>Sets the transmit state of the open board.</summary>
        public RFM_STATUS_RETURN RFMSetTransmit(bool on) { return Do(b => b.Transmit = on); }
        /// <summary>Loopback state of the open board.</summary>
        public RFM_STATUS_RETURN RFMGetLoopback(ref bool on) { return Get(b => b.Loopback, ref on); }
        /// <summary>Sets the loopback state of the open board.</summary>
        public RFM_STATUS_RETURN RFMSetLoopback(bool on) { return Do(b => b.Loopback = on); }

        /// <summary>
        /// Tells whether the open board has written to the ring since the last call, and clears that.
        /// </summary>
        public RFM_STATUS_RETURN RFMClearOwnData(ref bool ownData)
        {
            return Get(b =>
            {
                bool was = b.OwnData;
                b.OwnData = false;
                return was;
            }, ref ownData);
        }

        /// <summary>
        /// OK while the open board transmits, else the ring is broken at it.
        /// </summary>
        public RFM_STATUS_RETURN RFMCheckRingCont()
        {
            bool transmit = false;
            RFM_STATUS_RETURN status = RFMGetTransmit(ref transmit);
            return status == RFM_STATUS_RETURN.STATUS_OK && !transmit ? RFM_STATUS_RETURN.STATUS_RING_BROKEN : status;
        }

        /// <summary>
        /// A text for each status.
        /// </summary>
        public string RFMErrorMsg(RFM_STATUS_RETURN status)
        {
            switch (status)
            {
                case RFM_STATUS_RETURN.STATUS_OK: return "No error.";
                case RFM_STATUS_RETURN.STATUS_NO_SUCH_BOARD: return "No such board.";
                case RFM_STATUS_RETURN.STATUS_NOT_OPEN: return "The board is not open.";
                case RFM_STATUS_RETURN.STATUS_OUT_OF_RANGE: return "The access runs past the end of memory.";
                case RFM_STATUS_RETURN.STATUS_BAD_PARAMETER: return "Bad parameter.";
                case RFM_STATUS_RETURN.STATUS_RING_BROKEN: return "The ring is broken.";
                case RFM_STATUS_RETURN.STATUS_NODE_NOT_OPEN: return "No board with that node id is open on the ring.";
                case RFM_STATUS_RETURN.STATUS_WAIT_CANCELLED: return "The wait for an event was cancelled.";
                case RFM_STATUS_RETURN.STATUS_NO_WAIT: return "No wait for an event is under way.";
                default: return "Unknown status " + (int)status + ".";
            }
        }

        /// <summary>Reads 8 bits at a byte offset.</summary>
        public RFM_STATUS_RETURN RFMPeek8(uint offset, ref byte value) { return Peek(offset, 1, ref value, v => (byte)v); }
        /// <summary>Reads 16 bits, little-endian, at a byte offset.</summary>
        public RFM_STATUS_RETURN RFMPeek16(uint offset, ref ushort value) { return Peek(offset, 2, ref value, v => (ushort)v); }
        /// <summary>Reads 32 bits, little-endian, at a byte offset.</summary>
        public RFM_STATUS_RETURN RFMPeek32(uint offset, ref uint value) { return Peek(offset, 4, ref value, v => (uint)v); }
        /// <summary>Reads 64 bits, little-endian, at a byte offset.</summary>
        public RFM_STATUS_RETURN RFMPeek64(uint offset, ref ulong value) { return Peek(offset, 8, ref value, v => v); }
        /// <summary>Writes 8 bits at a byte offset.</summary>
        public RFM_STATUS_RETURN RFMPoke8(uint offset, byte value) { return Poke(offset, 1, value); }
        /// <summary>Writes 16 bits, little-endian, at a byte offset.</summary>
        public RFM_STATUS_RETURN RFMPoke16(uint offset, ushort value) { return Poke(offset, 2, value); }
        /// <summary>Writes 32 bits, little-endian, at a byte offset.</summary>
        public RFM_STATUS_RETURN RFMPoke32(uint offset, uint value) { return Poke(offset, 4, value); }
        /// <summary>Writes 64 bits, little-endian, at a byte offset.</summary>
        public RFM_STATUS_RETURN RFMPoke64(uint offset, ulong value) { return Poke(offset, 8, value); }

        /// <summary>
        /// Writes the whole array at a byte offset, for every board on the ring to see.
        /// </summary>
        public RFM_STATUS_RETURN RFMWrite(uint offset, byte[] source)
        {
            return Transfer(offset, source, source == null ? 0 : (uint)source.Length, b =>
            {
                Array.Copy(source, 0, Memory, offset, source.Length);
                b.OwnData |= b.Transmit;
            });
        }

        /// <summary>
        /// Fills count bytes of dest from a byte offset.
        /// </summary>
        public RFM_STATUS_RETURN RFMRead(uint offset, ref byte[] dest, uint count)
        {
            byte[] target = dest;
            return Transfer(offset, target, count, b => Array.Copy(Memory, offset, target, 0, count));
        }

        /// <summary>
        /// Turns the receiving of one event type on for the open board.
        /// </summary>
        public RFM_STATUS_RETURN RFMEnableEvent(RFMEVENTTYPE type) { return Do(b => b.Enabled.Add(type)); }

        /// <summary>
        /// Turns the receiving of one event type off for the open board.
        /// </summary>
        public RFM_STATUS_RETURN RFMDisableEvent(RFMEVENTTYPE type) { return Do(b => b.Enabled.Remove(type)); }

        /// <summary>
        /// Enables an event type on the open board and hands its events to the callback.
        /// </summary>
        public RFM_STATUS_RETURN RFMEnableEventCallBack(RFMEVENTTYPE type, EventCallBack callback)
        {
            if (callback == null)
            {
                return RFM_STATUS_RETURN.STATUS_BAD_PARAMETER;
            }
            return Do(b =>
            {
                b.Enabled.Add(type);
                b.Callbacks[type] = callback;
            });
        }

        /// <summary>
        /// Removes the callback of an event type; events of that type queue again while it stays enabled.
        /// </summary>
        public RFM_STATUS_RETURN RFMDisableEventCallBack(RFMEVENTTYPE type) { return Do(b => b.Callbacks.Remove(type)); }

        /// <summary>
        /// Sends an event to the board of node toNode, which counts it and hands it to its
        /// callback or queue when it has the type enabled, and drops it when not.
        /// </summary>
        public RFM_STATUS_RETURN RFMSendEvent(ushort toNode, RFMEVENTTYPE type, uint extendedData)
        {
            EventCallBack callback = null;
            RFMEVENTINFO info = new RFMEVENTINFO { Type = type, ExtendedData = extendedData };
            RFM_STATUS_RETURN status = Do(b =>
            {
                Board target = toNode < Boards.Length ? Boards[toNode] : null;
                if (target == null)
                {
                    return RFM_STATUS_RETURN.STATUS_NODE_NOT_OPEN;
                }
                if (target.Enabled.Contains(type))
                {
                    uint count;
                    target.Counts.TryGetValue(type, out count);
                    target.Counts[type] = count + 1;
                    info.NodeID = b.NodeID;
                    if (!target.Callbacks.TryGetValue(type, out callback))
                    {
                        target.Events.Enqueue(info);
                        Monitor.PulseAll(Sync);
                    }
                }
                return RFM_STATUS_RETURN.STATUS_OK;
            });
            if (callback != null)
            {
                callback(info);
            }
            return status;
        }

        /// <summary>
        /// Takes the open board's oldest queued event, waiting for one until an event comes or
        /// the wait is cancelled.
        /// </summary>
        public RFM_STATUS_RETURN RFMWaitForEvent(ref RFMEVENTINFO info)
        {
            RFMEVENTINFO taken = info;
            RFM_STATUS_RETURN status = Do(b =>
            {
                b.Waiting = true;
                b.Cancelled = false;
                while (b.Events.Count == 0 && !b.Cancelled)
                {
                    Monitor.Wait(Sync);
                }
                b.Waiting = false;
                if (b.Cancelled)
                {
                    return RFM_STATUS_RETURN.STATUS_WAIT_CANCELLED;
                }
                taken = b.Events.Dequeue();
                return RFM_STATUS_RETURN.STATUS_OK;
            });
            info = taken;
            return status;
        }

        /// <summary>
        /// Ends a wait for an event under way on the open board.
        /// </summary>
        public RFM_STATUS_RETURN RFMCancelWaitForEvent(RFMEVENTTYPE type)
        {
            return Do(b =>
            {
                if (!b.Waiting)
                {
                    return RFM_STATUS_RETURN.STATUS_NO_WAIT;
                }
                b.Waiting = false;
                b.Cancelled = true;
                Monitor.PulseAll(Sync);
                return RFM_STATUS_RETURN.STATUS_OK;
            });
        }

        /// <summary>Sets the open board's count of an event type to 0.</summary>
        public RFM_STATUS_RETURN RFMClearEventCount(RFMEVENTTYPE type) { return Do(b => b.Counts.Remove(type)); }

        /// <summary>How many events of a type the open board has received.</summary>
        public RFM_STATUS_RETURN RFMGetEventCount(RFMEVENTTYPE type, ref uint count)
        {
            return Get(b =>
            {
                uint received;
                b.Counts.TryGetValue(type, out received);
                return received;
            }, ref count);
        }

        private RFM_STATUS_RETURN Do(Func<Board, RFM_STATUS_RETURN> action)
        {
            lock (Sync)
            {
                return _board == null ? RFM_STATUS_RETURN.STATUS_NOT_OPEN : action(_board);
            }
        }

        private RFM_STATUS_RETURN Do(Action<Board> action)
        {
            return Do(b =>
            {
                action(b);
                return RFM_STATUS_RETURN.STATUS_OK;
            });
        }

        private RFM_STATUS_RETURN Get<T>(Func<Board, T> read, ref T result)
        {
            T value = result;
            RFM_STATUS_RETURN status = Do(b => { value = read(b); });
            result = value;
            return status;
        }

        private RFM_STATUS_RETURN Transfer(uint offset, byte[] data, uint count, Action<Board> copy)
        {
            return Do(b =>
            {
                if (data == null || count > data.Length)
                {
                    return RFM_STATUS_RETURN.STATUS_BAD_PARAMETER;
                }
                if ((ulong)offset + count > MemorySize)
                {
                    return RFM_STATUS_RETURN.STATUS_OUT_OF_RANGE;
                }
                copy(b);
                return RFM_STATUS_RETURN.STATUS_OK;
            });
        }

        private RFM_STATUS_RETURN Peek<T>(uint offset, int width, ref T value, Func<ulong, T> convert)
        {
            byte[] bytes = new byte[width];
            RFM_STATUS_RETURN status = RFMRead(offset, ref bytes, (uint)width);
            if (status == RFM_STATUS_RETURN.STATUS_OK)
            {
                ulong read = 0;
                for (int i = width - 1; i >= 0; i--)
                {
                    read = read << 8 | bytes[i];
                }
                value = convert(read);
            }
            return status;
        }

        private RFM_STATUS_RETURN Poke(uint offset, int width, ulong value)
        {
            byte[] bytes = new byte[width];
            for (int i = 0; i < width; i++)
            {
                bytes[i] = (byte)(value >> (8 * i));
            }
            return RFMWrite(offset, bytes);
        }
    }
}
