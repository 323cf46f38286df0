/*
 * Contract for board hardware: an InitialiseAsync step, I2C transfers, serial port streams,
 * Ethernet port state, and network address and interface details.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using RJCP.IO.Ports;

namespace CfpLibrary.Hardware
{
    public interface IHardwareManager : IDisposable
    {
        Task InitialiseAsync();

        /// <summary>
        /// rxLength is a byte, so one transfer reads at most 255 bytes.
        /// </summary>
        byte[] I2CTransfer(I2CBusId busId, byte address7bit, byte[] txData, byte rxLength);
        
        public SerialPortStream  GetSerialPort(SerialPortId portId, int baud, int dataBits, Parity parity, StopBits stopbits, SerialPortMode mode);

        public EtherPortState GetEthernetPortState(PhyPortId port);

        public IPAddress GetCfpAddress();

        public Ethernet Ethernet { get; }

        IPInterfaceProperties GetNetworkInterfaceProperties();
    }
}
