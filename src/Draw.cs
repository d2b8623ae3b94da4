/*
 * Wraps one cash drawer's serial line in the managed SerialPort class and holds the byte sequence
 * that is sent to it. The comm property, open and Write each create the port lazily from the
 * public settings. Changes to those settings therefore take effect only if made before the first
 * of these calls.
 */
using System;
using System.IO.Ports;

namespace CashDrawReceive
{
    public class Draw
    {
        public int DrawNo;
        public string Port;
        public int speed;
        public Parity parity;
        public byte databits;
        public StopBits stopbits;
        public byte[] command;
        /// <summary>
        /// Created on first use and then kept; later changes to Port, speed or the other settings
        /// are not copied into it.
        /// </summary>
        SerialPort _port;
        static char[] Delimiters = new char[] { ' ' };
        
        public string lastError;
        public Draw()
        {
            DrawNo = 1;
            Port = "COM1";
            speed = 9600;
            parity = Parity.None;
            databits = 8;
            stopbits = StopBits.One;
            // Default command given as space-separated decimal values, parsed by setCommand.
            setCommand("7  27  112  0  67  67  32  49  13  10");
        }
        /// <summary>
        /// Reading this property opens the port and passes on whatever SerialPort.Open throws, e.g.
        /// when the port name does not exist.
        /// </summary>
        public SerialPort comm
        {
            get
            {
                if (_port == null)
                {
                    _port = new SerialPort();
                    _port.PortName = Port;
                    _port.BaudRate = speed;
                    _port.DataBits = databits;
                    _port.Parity = parity;
                    _port.StopBits = stopbits;
                }
                if (!_port.IsOpen) _port.Open();
                return _port;
            }
        }

        public void open()
        {
            if (_port == null)
            {
                _port = new SerialPort();
                _port.PortName = Port;
                _port.BaudRate = speed;
                _port.DataBits = databits;
                _port.Parity = parity;
                _port.StopBits = stopbits;
            }
            if (!_port.IsOpen) _port.Open();
            
        }
        /// <summary>
        /// Returns buff.Length on success, or -1 with the exception message in lastError; failures
        /// to create or open the port land in the same catch. The 2-second write timeout makes a
        /// stalled port raise a timeout instead of blocking.
        /// </summary>
        public Int32 Write(byte[] buff)
        {
            try
            {
                if (_port == null)
                {
                    _port = new SerialPort();
                    _port.PortName = Port;
                    _port.BaudRate = speed;
                    _port.DataBits = databits;
                    _port.Parity = parity;
                    _port.StopBits = stopbits;
                }
                if (!_port.IsOpen) _port.Open();
                _port.WriteTimeout = 2000;
                _port.Write(buff, 0, buff.Length);
            }
            catch (Exception exp)
            {
                lastError = exp.Message;
                return -1;
            }
            return buff.Length;
        }

        /// <summary>
        /// Parses decimal tokens; e.g. "27  112 0" gives bytes 27, 112 and 0, because
        /// RemoveEmptyEntries drops the repeated spaces. A token above 255 or a non-numeric token
        /// throws before command is assigned, so the previous command stays.
        /// </summary>
        public Byte[] setCommand(string bytearray)
        {
            
            string[] vals = bytearray.Split(Delimiters, StringSplitOptions.RemoveEmptyEntries);
            Byte[] ByteOut = new Byte[vals.Length];
            
            for (int i = 0; i < vals.Length; i++)
                ByteOut[i] = Convert.ToByte(vals[i]);
            command = ByteOut;
            return ByteOut;
        }
    }
}
