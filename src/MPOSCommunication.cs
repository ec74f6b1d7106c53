/*
 * Owns one serial port for exchanging length-prefixed frames with the payment device.
 * InitSerialPort must run first to create the port object, and ConnectMPOS then opens it. SendMPOS
 * and ReadMPOS exchange frames whose UATProtocol.PACKET_HEADER_SIZE-byte header starts with the
 * total frame length, header included, in big-endian order. Failures these methods detect are
 * logged and reported as false or null. Dispose closes and releases the port and clears the field,
 * so InitSerialPort can be called again.
 */
using System;
using System.IO.Ports;
using iPOSSlaveSimulator.Log;
using PC_API_Console;

namespace iPOSSlaveSimulator.Sources
{
    public class MPOSCommunication: IDisposable
    {
        /// <summary>
        /// Null until InitSerialPort succeeds and again after Dispose; every method checks it
        /// except getPortName, which throws NullReferenceException while it is null.
        /// </summary>
        private SerialPort m_oSerialPort = null;
		public string getPortName()
		{return m_oSerialPort.PortName;}
        
        /// <summary>
        /// Creates the port object but does not open it. A name missing from the system port list
        /// is replaced by Program.GetPAXPort(). An empty name, a null from that fallback or an
        /// already created port gives false. The port uses 115200 baud, 8 data bits, no parity and
        /// one stop bit, with 30 s read and 20 s write timeouts.
        /// </summary>
        public bool InitSerialPort(string strMPosSerialPort)
        {
            Log.LogString.DebugInst.Add("Serial port init");
			Log.LogString.DebugInst.Add("MPOS Serial port is " + strMPosSerialPort);

            if (string.IsNullOrEmpty(strMPosSerialPort))
            {
            	Log.LogString.DebugInst.Add("Bad Serial Port Number");
                return false;
            }

            // Check if port is valid
            string[] portList = SerialPort.GetPortNames();
            if (Array.IndexOf(portList, strMPosSerialPort) < 0)
			{
				string port = Program.GetPAXPort();
				if(port == null)
				{
					Log.LogString.DebugInst.Add("Bad Serial Port Number");
					return false;
				}
				strMPosSerialPort = port;
			}
          
            if (m_oSerialPort != null)
            {
            	Log.LogString.DebugInst.Add("Port already init");
                return false;
            }
            
            
            // Port init
            try
            {
            	m_oSerialPort = new SerialPort(strMPosSerialPort, 115200, Parity.None, 8, StopBits.One);
                m_oSerialPort.ReadTimeout = 30000;
                m_oSerialPort.WriteTimeout = 20000;
            }
            catch
            {
            	Log.LogString.DebugInst.Add("Fail to init serial port"); 
                return false;
            }
            return true;
        }

        public bool ConnectMPOS()
        {
            if (m_oSerialPort == null)
            {
            	Log.LogString.DebugInst.Add("Invalid Serial Port."); 
                return false;
            }

			// Up to five open attempts, made back to back with no delay; a port that is already
			// open ends the loop at once with true.
			int nRetryCnt = 5;
			bool bIsPortOpen = true;

			// Open port
			do
			{
				try
				{
					bIsPortOpen = m_oSerialPort.IsOpen;
					if (bIsPortOpen)
					{
						break;
					}
                
					 Log.LogString.DebugInst.Add("Opening serial port...");
					m_oSerialPort.Open();
					m_oSerialPort.DiscardInBuffer();
					m_oSerialPort.DiscardOutBuffer();
					bIsPortOpen = true;
					Log.LogString.DebugInst.Add("Port opened");
				}
				catch
				{
					Log.LogString.DebugInst.Add("Port not set."); 
				}
            
				nRetryCnt--;

			} while(!bIsPortOpen && nRetryCnt > 0);

            
            return bIsPortOpen;
        }



        /// <summary>
        /// Copies oData after the header and writes the whole frame in one call. For example, a
        /// 300-byte frame starts with 0x01, 0x2C. Header bytes past the first two stay zero. A
        /// total above 65535 does not fit the two bytes, so only its low 16 bits are sent. A closed
        /// port or a write error gives false.
        /// </summary>
        public bool SendMPOS(byte[] oData)
        {
            if (m_oSerialPort == null)
            {
            	Log.LogString.DebugInst.Add("Invalid Serial Port."); 
                return false;
            }
			
			try
			{
				if (m_oSerialPort.IsOpen)
				{
					int nTotalSize = UATProtocol.PACKET_HEADER_SIZE + oData.Length;
					byte[] oBuffer = new byte[nTotalSize];
					oBuffer[0] = (byte)(nTotalSize >> 8);
					oBuffer[1] = (byte)(nTotalSize);
					Array.Copy(oData, 0, oBuffer, UATProtocol.PACKET_HEADER_SIZE, oData.Length);
					
					m_oSerialPort.Write(oBuffer, 0, nTotalSize);
				}
				else
				{
					Log.LogString.DebugInst.Add("Data not send. Port is not open"); 
					return false;
				}
			}
			catch
			{
				Log.LogString.DebugInst.Add("Data not send. Exception."); 
				return false;
			}
            return true;
        }

        /// <summary>
        /// Waits up to nTimeout milliseconds, where 0 means 30000, for one frame and returns it
        /// parsed. It returns null on timeout, a closed port, a short frame or a read error. Bytes
        /// received before the call are discarded first, so the reply must arrive after it.
        /// </summary>
        public MPOSResponse ReadMPOS(int nTimeout)
        {
			if (m_oSerialPort == null)
            {
            	Log.LogString.DebugInst.Add("Invalid Serial Port."); 
                return null;
            }

			m_oSerialPort.DiscardInBuffer();
			if (nTimeout == 0)
			{
				nTimeout = 30 * 1000;
			}
			Log.LogString.DebugInst.Add(string.Format("Request Timeout: {0}", nTimeout));
			
			int nStartTime = Environment.TickCount;

			byte[] oHeaderBuffer = new byte[UATProtocol.PACKET_HEADER_SIZE];
			byte[] oDataPacket = null;
			int nReadTotal = 0;
			int nReadCnt = 0;

			MPOSResponse oResponse = null;

			// Polls without sleeping until a full header is buffered; the int subtraction keeps
			// elapsed time correct even when TickCount wraps.
			while (Environment.TickCount - nStartTime < nTimeout)
			{
				try
				{
					if (m_oSerialPort.IsOpen)
					{
						if (m_oSerialPort.BytesToRead >= UATProtocol.PACKET_HEADER_SIZE)
						{
							nReadTotal = m_oSerialPort.Read(oHeaderBuffer, 0, UATProtocol.PACKET_HEADER_SIZE);
							Log.LogString.DebugInst.Add(string.Format("Header bytes Read: {0}", nReadCnt));
							Log.LogString.DebugInst.Add(string.Format("Header bytes Read: {0:x2}, {1:x2}",
								oHeaderBuffer[0], oHeaderBuffer[1]));
							Log.LogString.DebugInst.Add(string.Format("Total Header bytes Read: {0}", 
								nReadTotal));

							// OK
							if (nReadTotal == UATProtocol.PACKET_HEADER_SIZE)
							{
								// The declared size includes the header, so the buffer holds the
								// whole frame and the body is read in after the header bytes;
								// 0x01, 0x2C gives a 300-byte buffer. A size below the header
								// length makes the copy throw, which ends the read with null.
								int nSize = (oHeaderBuffer[0] << 8) | oHeaderBuffer[1];
								Log.LogString.DebugInst.Add("Packet lenght " + nSize.ToString());
								oDataPacket = new byte[nSize];
								Array.Copy(oHeaderBuffer, oDataPacket, UATProtocol.PACKET_HEADER_SIZE);
								
								// Read can return fewer bytes than requested, so it repeats until
								// the frame is complete. A read timeout here is caught below, the
								// partial frame is dropped, and the loop waits for a new header.
								do
								{
									nReadCnt = m_oSerialPort.Read(oDataPacket, nReadTotal, nSize - nReadTotal);
									nReadTotal += nReadCnt;
								} while(nReadCnt > 0 && nReadTotal < nSize);
								Log.LogString.DebugInst.Add(string.Format("Total bytes Read: {0}", nReadTotal));

								if (nReadTotal == nSize)
								{
									oResponse = MPOSResponse.Parse(oDataPacket, UATProtocol.PACKET_HEADER_SIZE, nSize);
                                    Log.LogString.DebugInst.Add(oResponse.ToString());
									break;
								}
								else
								{
									Log.LogString.DebugInst.Add("nBad Packet"); 
									break;
								}
							}
							else
							{
								Log.LogString.DebugInst.Add("Bad Packet Header"); 
							}
						}
					}
					else
					{
						Log.LogString.DebugInst.Add("Data not read. Port is not open");
						break;
					}

				}
				catch (TimeoutException)
				{
					// A port read timeout does not end the wait; polling continues until nTimeout
					// has elapsed.
					Log.LogString.DebugInst.Add("Reading Timeout."); 
				}
				catch
				{
					Log.LogString.DebugInst.Add("Can not read data."); 
                    break;
				}
			}
            
            // Bytes still buffered after this exchange are dropped, so they are not taken as the
            // next reply.
            m_oSerialPort.DiscardInBuffer();
			m_oSerialPort.DiscardOutBuffer();

            return oResponse;
        }

        /// <summary>
        /// Closes an open port, disposes it and clears the field. If Close or Dispose throws, the
        /// error is only logged and the field stays set.
        /// </summary>
        void ClosePort()
        {
            if (m_oSerialPort != null)
            {
                try
                {
                    if (m_oSerialPort.IsOpen)
                    {
                        m_oSerialPort.Close();
                    }
                    m_oSerialPort.Dispose();
                    m_oSerialPort = null;
                }
                catch
                {
                    Log.LogString.DebugInst.Add("Err!?!");
                }
            }
        }


        #region IDisposable Members
        public void Dispose()
        {
            ClosePort();
        }
        #endregion
    }
}
