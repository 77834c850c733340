using System;

namespace RFM_LabVIEW
{
    public class RfmLV
    {
        /// <summary>
        /// Readonly, so the instance keeps one native wrapper for its whole life, across repeated
        /// Open calls.
        /// </summary>
        private readonly JSRFM_LIB.Rfm _device;

        /// <summary>
        /// Same pattern as PerformDeviceOperation, with the offset passed through. The result is
        /// default(T) when the read fails, so a zero from a Peek may mean failure.
        /// </summary>
        private T PerformPeekOperation<T>(uint offset, DevicePeekOperation<T> operation)
        {
            T result = default(T);
            LastStatusReturn = operation(offset, ref result);
            return result;
        }

        /// <summary>
        /// The result starts as default(T) and is returned whatever the status. A failed getter
        /// therefore yields 0, false or null rather than throwing, and only LastStatusReturn tells
        /// a real value from a failed read.
        /// </summary>
        private T PerformDeviceOperation<T>(DeviceOperation<T> operation)
        {
            T result = default(T);
            LastStatusReturn = operation(ref result);
            return result;
        }

        /// <summary>
        /// Each access makes a fresh device call and nothing is cached, so reading several
        /// properties in a row leaves only the last status.
        /// </summary>
        public ushort NodeID {  get { return PerformDeviceOperation ((ref ushort res) => _device.RFMNodeID(ref res)); } }
        public byte BoardID { get { return PerformDeviceOperation((ref byte res) => _device.RFMBoardID(ref res)); } }
        public uint Size { get { return PerformDeviceOperation((ref uint res) => _device.RFMSize(ref res) ); } }
        public uint First { get { return PerformDeviceOperation((ref uint res) => _device.RFMFirst (ref res)); } }
        public string DeviceName { get { return PerformDeviceOperation((ref string res) => _device.RFMDeviceName (ref res)); } }
        public string DllVersion { get { return PerformDeviceOperation((ref string res) => _device.RFMDllVersion (ref res)); } }
        public string DriverVersion { get { return PerformDeviceOperation((ref string res) => _device.RFMDriverVersion (ref res)); } }
        public uint DMAThreshold
        {
            get { return PerformDeviceOperation((ref uint res) => _device.RFMGetDMAThreshold (ref res)); }
            // Setters record only the status. A later read of the same property overwrites it, so
            // check LastStatusReturn between the set and the get.
            set { LastStatusReturn = _device.RFMSetDMAThreshold (value); }
        }
        public bool DMAByteSwap
        {
            get { return PerformDeviceOperation((ref bool res) => _device.RFMGetDMAByteSwap (ref res)); }
            set { LastStatusReturn = _device.RFMSetDMAByteSwap (value); }
        }
        public bool PIOByteSwap
        {
            get { return PerformDeviceOperation((ref bool res) => _device.RFMGetPIOByteSwap (ref res)); }
            set { LastStatusReturn = _device.RFMSetPIOByteSwap (value); }
        }

        public rfm2gdllstddotnetwrapperglue.RFMCONFIG Config { get { return _config; } }
        /// <summary>
        /// Filled only by Init, so Config reflects the device as of the last successful open and is
        /// not re-read afterwards.
        /// </summary>
        private rfm2gdllstddotnetwrapperglue.RFMCONFIG _config = new rfm2gdllstddotnetwrapperglue.RFMCONFIG();

        /// <summary>
        /// Shared status of the most recent device call. Nearly every member overwrites it,
        /// property getters included, so read it right after the call of interest. ErrorMsg and
        /// CheckRingCont leave it untouched, so LastErrorMsg then still describes the call before
        /// them.
        /// </summary>
        public rfm2gdllstddotnetwrapperglue.RFM_STATUS_RETURN LastStatusReturn = rfm2gdllstddotnetwrapperglue.RFM_STATUS_RETURN.STATUS_OK;

        #region Private Convenience Functions

        /// <summary>
        /// A device operation that returns a status and fills in a result value.
        /// </summary>
        /// <typeparam name="T">The result type of the operation to be performed.</typeparam>
        /// <param name="result">The value produced by the operation.</param>
        /// <returns>The status of the operation.</returns>
        private delegate rfm2gdllstddotnetwrapperglue.RFM_STATUS_RETURN DeviceOperation<T>(ref T result);

        /// <summary>
        /// Matches the shape of RFMPeek8 to RFMPeek64, so each Peek method can pass its native call
        /// in directly as a method group.
        /// </summary>
        private delegate rfm2gdllstddotnetwrapperglue.RFM_STATUS_RETURN DevicePeekOperation<T>(uint offset, ref T result);

        #endregion

        private static readonly string DEFAULT_NAME_PREFIX = "\\\\.\\rfm2g";
        /// <summary>
        /// The default is device 1: "\\.\rfm2g" + "1" gives \\.\rfm2g1, the same name the ushort
        /// constructor builds for device_id 1. A device_id of 0 gives \\.\rfm2g0.
        /// </summary>
        private static readonly string DEFAULT_WIN_DEVICE_NAME = DEFAULT_NAME_PREFIX + 1.ToString();

        /// <summary>
        /// Initializes a new instance of the RFM_LabView internal RFM_Device with a
        /// custom windows device name string.
        /// </summary>
        /// <param name="deviceName">Windows device name to use, e.g
        /// "\\\\.\\rfm2g0".
        /// </param>
        public RfmLV (string deviceName)
        {
            // One native wrapper per instance; Open later reuses this same object rather than
            // creating another.
            _device = new JSRFM_LIB.Rfm ();
            Init (deviceName);
        }

        /// <summary>
        /// Initializes a new instance of the RFM_LabView internal RFM_Device using
        /// the default windows device name string "\\\\.\\rfm2g1".
        /// </summary>
        public RfmLV ()
            : this (DEFAULT_WIN_DEVICE_NAME)
        {
        }

        /// <summary>
        /// Initializes a new instance of the RFM_LabView internal RFM_Device using
        /// device identifier number e.g 0 -> "\\\\.\\rfm2g0"
        /// </summary>
        /// <param name="device_id">Number of the device to use.</param>
        public RfmLV (ushort device_id)
            : this (DEFAULT_NAME_PREFIX + device_id.ToString ())
        {
        }

        /// <summary>
        /// Open a device given a windows device name, e.g"\\\\.\\rfm2g0".
        /// </summary>
        /// <param name="deviceName"></param>
        public void Open (string deviceName)
        {
            // Runs the same checks as the constructors, so it throws on a bad name or a failed
            // open, and refreshes Config on success.
            Init (deviceName);
        }

        /// <summary>
        /// Common device initialisation function, called from the constructor.
        /// </summary>
        /// <param name="deviceName">Windows device name to use, e.g: "\\\\.\\rfm2g0".
        /// </param>
        private void Init (string deviceName)
        {
            // Null and empty names are both rejected with ArgumentNullException, before the device
            // is touched.
            if (deviceName == null || deviceName.Length == 0) {
                throw new ArgumentNullException ("deviceName");
            }

            LastStatusReturn = _device.RFMOpen (deviceName);

            // A failed open throws, with the device name in the message. The status code itself
            // stays in LastStatusReturn, which a caller of Open can still read. Past this check
            // the open has succeeded, so the config read below always runs and its status replaces
            // the open status. A failed config read does not throw and leaves _config with its
            // earlier contents.
            if (LastStatusReturn != rfm2gdllstddotnetwrapperglue.RFM_STATUS_RETURN.STATUS_OK) {
                throw new ArgumentException (
                    String.Format ("Unable to open device with name: {0}.", deviceName), "deviceName");
            }

            /* RFMGetConfig shouldn't fail, if it does ignore since config struct is not critical
             * to operation, and maintain LastStatusReturn of successful call.
             */
            if (LastStatusReturn == rfm2gdllstddotnetwrapperglue.RFM_STATUS_RETURN.STATUS_OK)
                LastStatusReturn = _device.RFMGetConfig (ref _config);
        }

        /*
         * Event handling
         */

        /// <summary>
        /// Enables use of an event type.
        /// </summary>
        /// <param name="type">The type of event to enable.</param>
        public void EnableEvent (rfm2gdllstddotnetwrapperglue.RFMEVENTTYPE type) { LastStatusReturn = _device.RFMEnableEvent (type); }

        /// <summary>
        /// Disables use of an event type.
        /// </summary>
        /// <param name="type">The type of event to disable.</param>
        public void DisableEvent (rfm2gdllstddotnetwrapperglue.RFMEVENTTYPE type) { LastStatusReturn = _device.RFMDisableEvent (type); }

        /// <summary>
        /// Send an event to a target node.
        /// </summary>
        /// <param name="ToNode">The node to send data to.</param>
        /// <param name="type">The type of event being sent.</param>
        /// <param name="extendedData">Extended data to transmit.</param>
        public void SendEvent (ushort ToNode, rfm2gdllstddotnetwrapperglue.RFMEVENTTYPE type, uint extendedData)
        {
            LastStatusReturn = _device.RFMSendEvent (ToNode, type, extendedData);
        }

        /// <summary>
        /// Enables use of an event type.
        /// </summary>
        /// <param name="type">The type of event to enable.</param>
        /// <param name="callback">The callback function to call when event is received</param>
        public void EnableEventCallback (rfm2gdllstddotnetwrapperglue.RFMEVENTTYPE type, ref rfm2gdllstddotnetwrapperglue.EventCallBack callback)
        {
            LastStatusReturn = _device.RFMEnableEventCallBack (type, callback);
        }

        /// <summary>
        /// Disables use of an event callback type.
        /// </summary>
        /// <param name="type">The type of event to stop..</param>
        public void DisableEventCallback (rfm2gdllstddotnetwrapperglue.RFMEVENTTYPE type) { LastStatusReturn = _device.RFMDisableEventCallBack (type); }

        /// <summary>
        /// Waits for the next event to occur.
        /// </summary>
        /// <returns>The type of event that occured</returns>
        public rfm2gdllstddotnetwrapperglue.RFMEVENTINFO WaitForEvent ()
        {
            // data stays at its default when the wait fails, so the returned value only means
            // something when LastStatusReturn is OK.
            rfm2gdllstddotnetwrapperglue.RFMEVENTINFO data = default(rfm2gdllstddotnetwrapperglue.RFMEVENTINFO);
            LastStatusReturn = _device.RFMWaitForEvent (ref data);
            return data;
        }

        /// <summary>
        /// Cancels any waiting WaitForEvent
        /// </summary>
        /// <param name="type">The type of event to cancel</param>
        public void CancelWaitForEvent (rfm2gdllstddotnetwrapperglue.RFMEVENTTYPE type) { LastStatusReturn = _device.RFMCancelWaitForEvent (type); }

        /// <summary>
        /// Clears the counts of how many times events have occurred
        /// </summary>
        /// <param name="type">The type of event whose count to clear.</param>
        public void ClearEventCount (rfm2gdllstddotnetwrapperglue.RFMEVENTTYPE type) { LastStatusReturn = _device.RFMClearEventCount (type); }

        /// <summary>
        /// Gets the count of how many times an event has occurred.
        /// </summary>
        /// <param name="type">The type of event whose count to return</param>
        /// <returns>The number of times the event has occured</returns>
        public uint GetEventCount (rfm2gdllstddotnetwrapperglue.RFMEVENTTYPE type)
        {
            UInt32 count = 0;
            // count stays 0 if the call fails without writing it. Check LastStatusReturn to tell a
            // failure from a true zero.
            LastStatusReturn = _device.RFMGetEventCount (type, ref count);
            return count;
        }

        /*
         * Error Handling
         */

        /// <summary>
        /// Returns a text description of an error code.
        /// </summary>
        /// <param name="errorCode">The error code whose description to return.</param>
        /// <returns>The error code as a text string.</returns>
        public String ErrorMsg (rfm2gdllstddotnetwrapperglue.RFM_STATUS_RETURN errorCode) { return (_device.RFMErrorMsg (errorCode)); }

        /// <summary>
        /// Returns the last reported status code as a text description.
        /// </summary>
        /// <returns>The last status code as a text string.</returns>
        public String LastErrorMsg () { return (_device.RFMErrorMsg (this.LastStatusReturn)); }

        /*
         * LED, transmit and loopback control.
         */

        /// <summary>
        /// Get or set the Led on the device.
        /// </summary>
        public bool LEDState
        {
            get {
                return PerformDeviceOperation((ref bool res) => _device.RFMGetLed(ref res)); }
            set {
                // As with the other setters, the status of the set is lost as soon as the LED
                // state is read back.
                LastStatusReturn = _device.RFMSetLed (value);
            }
        }

        /// <summary>
        /// Get or set whether with regards to a new mirror operation:
        /// true sets the dark-on-dark state (skipping writes to the new location),
        /// false sets the light-on-light state (copying data to the new location).
        /// </summary>
        public bool DarkOnDarkState
        {
            get { return PerformDeviceOperation((ref bool res) => _device.RFMGetDarkOnDark(ref res)); }
            set { LastStatusReturn = _device.RFMSetDarkOnDark(value); }
        }

        /// <summary>
        /// Get or Set the state of the transmit flag.
        /// </summary>
        public bool TransmitState
        {
            get { return PerformDeviceOperation((ref bool res) => _device.RFMGetTransmit(ref res)); }
            set { LastStatusReturn = _device.RFMSetTransmit(value); }
        }

        /// <summary>
        /// Get or Set the state of the loopback flag.
        /// </summary>
        public bool LoopbackState
        {
            get { return PerformDeviceOperation((ref bool res) => _device.RFMGetLoopback(ref res)); }
            set { LastStatusReturn = _device.RFMSetLoopback(value); }
        }

        /// <summary>
        /// Clears the devices own data at the start of a new frame.
        /// </summary>
        public bool ClearOwnData() { return PerformDeviceOperation((ref bool res) => _device.RFMClearOwnData(ref res)); }

        /// <summary>
        /// Checks ring continuity, designed for checking continuity before a
        /// replication cycle.
        /// Make sure no maps on other devices have write access to the region
        /// before calling..
        /// </summary>
        public bool CheckRingCont() { return (_device.RFMCheckRingCont() == rfm2gdllstddotnetwrapperglue.RFM_STATUS_RETURN.STATUS_OK); }

        /*
         *  RANDOM ACCESS FUNCTIONS 
         */

        /// <summary>
        /// Reads an unsigned char from rfm memory space.
        /// <remarks>WARNING: RFM has no memory protection. Nor does it check that the location
        /// has been allocated. You must make sure that the location is within the
        /// current board size by using GetBoardConfig to find out what the current
        /// size is.</remarks>
        /// </summary>
        /// <param name="offset">Byte offset within the range given in srcRange.</param>
        /// <returns>8 bit unsigned value from rfm memory space.</returns>
        public byte Peek8(UInt32 offset) { return PerformPeekOperation<byte>(offset, _device.RFMPeek8); }

        /// <summary>
        /// Reads 16 bits from the rfm memory space.
        /// </summary>
        /// <param name="offset">Byte offset within the range given in srcRange.</param>
        /// <returns>16 bit unsigned value from rfm memory space.</returns>
        /// <remarks> Make sure the peek location is within the current board size
        /// using <seealso cref="RFM_LabVIEW.RfmLV.Size"/>.</remarks>
        public ushort Peek16(UInt32 offset) { return PerformPeekOperation<ushort> (offset, _device.RFMPeek16); }

        /// <summary>
        /// Reads 32 bits from the rfm memory space.
        /// <remarks>WARNING: RFM has no memory protection. Nor does it check that the location
        /// has been allocated. You must make sure that the location is within the
        /// current board size by using GetBoardConfig to find out what the current
        /// size is.</remarks>
        /// </summary>
        /// <param name="offset">Byte offset within the range given in srcRange.</param>
        /// <returns>32 bit unsigned value from rfm memory space.</returns>
        public uint Peek32(UInt32 offset) { return PerformPeekOperation<uint>(offset, _device.RFMPeek32); }

        /// <summary>
        /// Reads 64 bits from the rfm memory space.
        /// <remarks>WARNING: RFM has no memory protection. Nor does it check that the location
        /// has been allocated. You must make sure that the location is within the
        /// current board size by using GetBoardConfig to find out what the current
        /// size is.</remarks>
        /// </summary>
        /// <param name="offset">Byte offset within the range given in srcRange.</param>
        /// <returns>64 bit unsigned value from rfm memory space.</returns>
        public ulong Peek64(UInt32 offset) { return PerformPeekOperation<ulong>(offset, _device.RFMPeek64); }

        /// <summary>
        /// Writes an unsigned char into rfm memory space.
        /// <remarks>WARNING: RFM has no memory protection. Nor does it check that the location
        /// has been allocated. You must make sure that the location is within the
        /// current board size by using GetBoardConfig to find out what the current
        /// size is.</remarks>
        /// </summary>
        /// <param name="offset">Byte offset within the range given in srcRange.</param>
        /// <param name="value">Data to write to the local offset.</param>
        public void Poke8(UInt32 offset, byte value)
        {
            // The offset goes to the device unchecked here. Keeping offset plus width inside the
            // board is up to the caller.
            LastStatusReturn = _device.RFMPoke8 (offset, value);
        }

        /// <summary>
        /// Writes 16 bits into the rfm memory space.
        /// </summary>
        /// <param name="offset">Byte offset within the range given in srcRange.</param>
        /// <param name="value">Data to write to the local offset.</param>
        /// <remarks> Make sure the poke location is within the current board size
        /// using <seealso cref="RFM_LabVIEW.RfmLV.Size"/>.</remarks>
        public void Poke16(UInt32 offset, ushort value)
        {
            LastStatusReturn = _device.RFMPoke16 (offset, value);
        }

        /// <summary>
        /// Writes 32 bits into the rfm memory space.
        /// <remarks>WARNING: RFM has no memory protection. Nor does it check that the location
        /// has been allocated. You must make sure that the location is within the
        /// current board size by using GetBoardConfig to find out what the current
        /// size is.</remarks>
        /// </summary>
        /// <param name="offset">Byte offset within the range given in srcRange.</param>
        /// <param name="value">Data to write to the local offset.</param>
        public void Poke32(UInt32 offset, uint value)
        {
            LastStatusReturn = _device.RFMPoke32 (offset, value);
        }

        /// <summary>
        /// Writes 64 bits into the rfm memory space.
        /// <remarks>WARNING: RFM has no memory protection. Nor does it check that the location
        /// has been allocated. You must make sure that the location is within the
        /// current board size by using GetBoardConfig to find out what the current
        /// size is.</remarks>
        /// </summary>
        /// <param name="offset">Byte offset within the range given in srcRange.</param>
        /// <param name="value">Data to write to the local offset.</param>
        public void Poke64(UInt32 offset, UInt64 value)
        {
            LastStatusReturn = _device.RFMPoke64 (offset, value);
        }

        /*
         * BLOCK TRANSFER FUNCTIONS
         */

        /// <summary>
        /// Writes a block of data into the rfm memory space.
        /// <remarks>WARNING: RFM has no memory protection. Nor does it check that the location
        /// has been allocated. You must make sure that the location is within the
        /// current board size by using GetBoardConfig to find out what the current
        /// size is.</remarks>
        /// </summary>
        /// <param name="offset">Byte offset within the range given in srcRange.</param>
        /// <param name="toWrite">An array of 8 bit unsigned bytes to write.</param>
        public void Write(UInt32 offset, byte[] toWrite)
        {
            // No byte count is passed; only the array goes to the device, and the status is left
            // in LastStatusReturn.
            LastStatusReturn = _device.RFMWrite (offset, toWrite);
        }

        /// <summary>
        /// Block reads numBytes from the local device space.
        /// <remarks>WARNING: RFM has no memory protection. Null is returned if you exceed the size
        /// of the board.</remarks>
        /// </summary>
        /// <param name="offset">Byte offset within the range given in srcRange.</param>
        /// <param name="numBytesToRead">Number of 8 bit unsigned bytes to read from the
        /// device.</param>
        /// <returns>An array of 8 bit unsigned bytes containing the data read
        /// from the device. Array may be empty on error.</returns>
        public byte[] Read(UInt32 offset, UInt32 numBytesToRead)
        {
            // The buffer is allocated before the device call. A count of 0 returns an empty array,
            // and a count too large for one managed array throws here without reaching the device.
            // The array is returned whatever the status, so check LastStatusReturn before trusting
            // its contents.
            byte[] dest = new byte[numBytesToRead];
            LastStatusReturn = _device.RFMRead (offset, ref dest, numBytesToRead);
            return dest;
                
        }
    }
}
