// Stand-in for the board driver's .NET wrapper, simulating the boards in one process: the types
// of its glue namespace, with the stand-in's own names and values.
namespace rfm2gdllstddotnetwrapperglue
{
    /// <summary>
    /// The status every call of the stand-in returns.
    /// </summary>
    public enum RFM_STATUS_RETURN
    {
        STATUS_OK = 0,
        STATUS_NO_SUCH_BOARD,
        STATUS_NOT_OPEN,
        STATUS_OUT_OF_RANGE,
        STATUS_BAD_PARAMETER,
        STATUS_RING_BROKEN,
        STATUS_NODE_NOT_OPEN,
        STATUS_WAIT_CANCELLED,
        STATUS_NO_WAIT
    }

    /// <summary>
    /// The event types a board can send and receive.
    /// </summary>
    public enum RFMEVENTTYPE
    {
        EVENT_1 = 1,
        EVENT_2,
        EVENT_3,
        EVENT_4
    }

    /// <summary>
    /// A board's configuration, as RFMGetConfig fills it.
    /// </summary>
    public struct RFMCONFIG
    {
        public string DeviceName;
        public ushort NodeID;
        public byte BoardID;
        public uint Size;
        public uint First;
    }

    /// <summary>
    /// An event received by a board.
    /// </summary>
    public struct RFMEVENTINFO
    {
        public RFMEVENTTYPE Type;
        public uint ExtendedData;
        /// <summary>
        /// Node id of the sending board.
        /// </summary>
        public ushort NodeID;
    }

    /// <summary>
    /// Called with each event of a type that has a callback set.
    /// </summary>
    public delegate void EventCallBack(RFMEVENTINFO info);
}
