/*
 * Opens and drives a serial device through direct kernel32 calls rather than a managed port class.
 * Callers set the public Port, BaudRate, ByteSize, Parity, StopBits and ReadTimeout fields, then
 * call Open. Open creates the handle, installs timeouts and applies the line settings; Read and
 * Write then use that handle until Close. The handle lives in one private field that every method
 * shares, and Read and Write throw while it still holds the invalid-handle value, so Open must
 * come first. Write reports its outcome through recv.WriteLog.
 */
using System;
using System.Runtime.InteropServices;

namespace CashDrawReceive
{
    public class CommPort
    {
        /// <summary>
        /// Device name without the "\\.\" prefix, which Open adds; e.g. "COM3" becomes "\\.\COM3".
        /// </summary>
        public string Port;
        public int BaudRate;
        public byte ByteSize;
        public byte Parity;
        public byte StopBits;
        /// <summary>
        /// Total read timeout in milliseconds, copied into the constant part of the timeouts, so
        /// one Read waits at most about this long whatever byte count is asked for.
        /// </summary>
        public int ReadTimeout;

        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;

        private const int OPEN_EXISTING = 3;
        /// <summary>
        /// CreateFile returns this value on failure; hComm also starts at it, so Read and Write can
        /// tell an unopened port.
        /// </summary>
        private const int INVALID_HANDLE_VALUE = -1;
        /// <summary>
        /// Mirrors the native timeouts block, and Open passes it by reference to the get and set
        /// calls, so field order and widths must match the native layout.
        /// </summary>
        private struct COMMTIMEOUTS
        {
            public int ReadIntervalTimeout;
            public int ReadTotalTimeoutMultiplier;
            public int ReadTotalTimeoutConstant;
            public int WriteTotalTimeoutMultiplier;
            public int WriteTotalTimeoutConstant;
        }
        /// <summary>
        /// Device-control block passed by reference to GetCommState and SetCommState. The single
        /// flags word holds the bit fields listed below, lowest bit first, so 0x1 is the
        /// binary-mode bit and 0x2 the parity-check bit.
        /// </summary>
        public struct DCB
        {						/* see TC: /inc/winbase.h/DCB */
            public Int32 DCBlength;
            public Int32 BaudRate;
            public uint flags;
            /*
             * Copy from SDK
             *
             * DWORD fBinary: 1;
             * DWORD fParity: 1;
             * DWORD fOutxCtsFlow:1;
             * DWORD fOutxDsrFlow:1;
             * DWORD fDtrControl:2;
             * DWORD fDsrSensitivity:1;
             * DWORD fTXContinueOnXoff: 1;
             * DWORD fOutX: 1;
             * DWORD fInX:1;
             * DWORD fERRORChar:1;
             * DWORD fNull: 1;
             * DWORD fRtsControl:2;
             * DWORD fAbortOnError:1;
             * DWORD fDummy2:17;
             */
            public UInt16 wReserved;			/* not currently used */
            public UInt16 XonLim;				/* transmit XON threshold */
            public UInt16 XoffLim;				/* transmit XOFF threshold */
            public byte ByteSize;
            public byte Parity;
            public byte StopBits;
            public char XonChar;				/* Tx and Rx XON character */
            public char XoffChar;				/* Tx and Rx XOFF character */
            public char ErrorChar;				/* error replacement character */
            public char EofChar;					/* end of input character */
            public char EvtChar;					/* received event character */
            public UInt16 wReserved1;				/* reserved; do not use */
        }
        /// <summary>
        /// Zeroed block handed to ReadFile and WriteFile; the handle is opened with no overlapped
        /// flag, so those calls complete synchronously.
        /// </summary>
        private struct OVERLAPPED
        {
            public int Internal;
            public int InternalHigh;
            public int Offset;
            public int OffsetHigh;
            public int hEvent;
        }


        [DllImport("kernel32.dll")]
        static extern Int32 CreateFile(
                        String lpFileName,					// file name
                        UInt32 dwDesiredAccess,				// access mode
                        Int32 dwShareMode,					// share mode
                        Int32 lpSecurityAttributes,			// SD
                        Int32 dwCreationDisposition,		// how to create
                        Int32 dwFlagsAndAttributes,			// file attributes
                        Int32 hTemplateFile					// handle to template file
        );

        [DllImport("kernel32.dll")]
        static extern bool GetCommState(
                        Int32 hFile,				// handle to communications device
                        ref DCB lpDCB				// device-control block
        );
        [DllImport("kernel32.dll")]
        static extern bool BuildCommDCB(
                        String lpDef,				// device-control string
                        ref DCB lpDCB				// device-control block
        );
        [DllImport("kernel32.dll")]
        static extern bool SetCommState(
                        Int32 hFile,				// handle to communications device
                        ref DCB lpDCB			// device-control block
        );
        [DllImport("kernel32.dll")]
        static extern bool GetCommTimeouts(
                        Int32 hFile,
                        ref COMMTIMEOUTS lpCommTimeouts
        );
        [DllImport("kernel32.dll")]
        static extern bool SetCommTimeouts(
                        Int32 hFile,
                        ref COMMTIMEOUTS lpCommTimeouts
        );
        [DllImport("kernel32.dll")]
        static extern bool ReadFile(
                            Int32 hFile,
                            byte[] lpBuffer,
                            int nNumberOfBytesToRead,
                            ref int lpNumberOfBytesRead,
                            ref OVERLAPPED lpOverlapped
        );
        /// <summary>
        /// Only WriteFile records the last error, which Write reads through
        /// Marshal.GetLastWin32Error right after a failed call.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool WriteFile(
                            Int32 hFile,
                            byte[] lpBuffer,
                            int nNumberOfBytesToWrite,
                            ref int lpNumberOfBytesWritten,
                            ref OVERLAPPED lpOverlapped
        );
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(
                            Int32 hObject
        );

        /// <summary>
        /// Native handle shared by all methods; it stays -1 until CreateFile succeeds.
        /// </summary>
        int hComm = INVALID_HANDLE_VALUE;
        /// <summary>
        /// Becomes true only after both the handle and the line settings were applied.
        /// </summary>
        public bool Opened = false;

        public void Open()
        {
            DCB dcb = new DCB();
            COMMTIMEOUTS ctoCommTimeouts = new COMMTIMEOUTS();

            // Share mode 0 asks for exclusive access, so the call fails while another process
            // holds the port. The "\\.\" prefix reaches the device namespace, which names such as
            // COM10 need.
            hComm = CreateFile("\\\\.\\" + Port,
                            GENERIC_READ | GENERIC_WRITE,
                            0,
                            0,
                            OPEN_EXISTING,
                            0,
                            0);
            if (hComm == INVALID_HANDLE_VALUE)
                throw (new ApplicationException("Comm Port Can Not Be Opened"));

            // Reads the current timeouts first, so fields not set below, such as the interval
            // timeout, keep the driver's values.
            GetCommTimeouts(hComm, ref ctoCommTimeouts);

            // With the multiplier at zero, the read limit is ReadTimeout milliseconds for any
            // request size; the zero write values disable the total write timeout.
            ctoCommTimeouts.ReadTotalTimeoutConstant = ReadTimeout;
            ctoCommTimeouts.ReadTotalTimeoutMultiplier = 0;
            ctoCommTimeouts.WriteTotalTimeoutMultiplier = 0;
            ctoCommTimeouts.WriteTotalTimeoutConstant = 0;
             
            SetCommTimeouts(hComm, ref ctoCommTimeouts);
           
            // Starts from the port's current block, so fields this method does not touch keep
            // their values.
            GetCommState(hComm, ref dcb);
           
            dcb.BaudRate = BaudRate;

            // Clears every flag and then sets only binary mode, so flow control and the other
            // listed bits end up off.
            dcb.flags = 0;
            dcb.flags = dcb.flags | 0x1;
            // Parity checking is enabled for any nonzero Parity; e.g. 2 sets bit 0x2, while 0
            // leaves it off.
            if (Parity > 0) 							// Specify Parity
                dcb.flags = dcb.flags | 0x2;
            dcb.Parity = Parity;
            dcb.ByteSize = ByteSize;
            dcb.StopBits = StopBits;
            // Only this call's result is checked; a failure throws with Opened still false.
            bool fSuccess = SetCommState(hComm, ref dcb);
            if (!fSuccess)
                throw (new ApplicationException("Comm Port Can Not Be Opened"));

            Opened = true;
        }

        public void Close()
        {
            if (hComm != INVALID_HANDLE_VALUE)
                CloseHandle(hComm);
        }

        /// <summary>
        /// Reads up to NumBytes and returns only the bytes received. E.g. asking for 16 when 5
        /// arrive before ReadTimeout expires yields a 5-byte array, and if none arrive the array is
        /// empty.
        /// </summary>
        public Byte[] Read(int NumBytes)
        {
            Byte[] InBuff = new Byte[NumBytes];
            if (hComm != INVALID_HANDLE_VALUE)
            {
                
                OVERLAPPED ovlCommPort = new OVERLAPPED();
                Int32 BytesRead = 0;
                // BytesRead carries the count back and stays 0 if nothing is filled in.
                ReadFile(hComm, InBuff, NumBytes, ref BytesRead, ref ovlCommPort);

                // Create new array without any null bytes at end:
                Byte[] InBuffTruncated = new Byte[BytesRead];
                Array.Copy(InBuff, InBuffTruncated, BytesRead);
                return (InBuffTruncated);
                  
            }
            else throw (new ApplicationException("Comm Port Not Open"));
        }

        /// <summary>
        /// Sends the whole array in one call and returns the count written, or the negated Win32
        /// error code on failure, so callers can tell errors by sign; e.g. code 5 becomes -5.
        /// </summary>
        public int Write(Byte[] WriteBytes)
        {
            if (hComm != INVALID_HANDLE_VALUE)
            {
                OVERLAPPED ovlCommPort = new OVERLAPPED();
                Int32 BytesWritten = 0;
                if (!WriteFile(hComm, WriteBytes, WriteBytes.Length, ref BytesWritten, ref ovlCommPort))
                {
                    // Read immediately after the failed call and before logging, since further
                    // native calls could overwrite the last error.
                    int cbwriteerr = Marshal.GetLastWin32Error();
                    recv.WriteLog(0, "Error sending string (" + cbwriteerr.ToString() + ")");
                    return (-cbwriteerr);
                }
                recv.WriteLog(0, "Bytes Written " + BytesWritten.ToString());
                return (BytesWritten);
            }
            else throw (new ApplicationException("Comm Port Not Open"));
        }
     }
}
