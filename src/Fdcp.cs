using System;
using System.Collections.Generic;

namespace Calderix.Communication
{
	#region public delegate void FdcpAcknowledgeEventHandler(object sender, FdcpAcknowledgeEventArgs e)
	public delegate void FdcpAcknowledgeEventHandler(object sender, FdcpAcknowledgeEventArgs e);
	#endregion

	#region public class FdcpAcknowledgeEventArgs : EventArgs
	public class FdcpAcknowledgeEventArgs : EventArgs
	{
		private byte remoteAddr;
		private byte[] receivedBytes;

		#region public FdcpAcknowledgeEventArgs(byte remoteAddr, byte[] receivedBytes)
		public FdcpAcknowledgeEventArgs(byte remoteAddr, byte[] receivedBytes)
		{
			this.remoteAddr = remoteAddr;
			this.receivedBytes = receivedBytes;
		}
		#endregion

		#region public byte RemoteAddr
		public byte RemoteAddr
		{
			get
			{
				return this.remoteAddr;
			}
		}
		#endregion

		#region public byte[] ReceivedBytes
		public byte[] ReceivedBytes
		{
			get
			{
				return this.receivedBytes;
			}
		}
		#endregion
	}
	#endregion

	#region public class Fdcp
	/// <summary>
	/// The framing on the serial line. A frame to a device is 0x02, address, length, command,
	/// MSB, LSB, the data and a check byte; an acknowledge is 0x06, address, length, the data
	/// and a check byte. The check byte is the XOR of the bytes between the first and itself.
	/// </summary>
	public class Fdcp
	{
		private const byte STX = 0x02;
		private const byte ACK = 0x06;
		private List<byte> buffer = new List<byte>();

		#region public event FdcpAcknowledgeEventHandler OnAcknowledge
		public event FdcpAcknowledgeEventHandler OnAcknowledge;
		#endregion

		#region public byte[] Send(byte deviceAddr, int length, byte command, byte addr_msb, byte addr_lsb, byte[] data)
		public byte[] Send(byte deviceAddr, int length, byte command, byte addr_msb, byte addr_lsb, byte[] data)
		{
			List<byte> frame = new List<byte>();
			frame.AddRange(new byte[] { STX, deviceAddr, (byte)length, command, addr_msb, addr_lsb });
			frame.AddRange(data);
			frame.Add(checkByte(frame, 1, frame.Count - 1));
			return frame.ToArray();
		}
		#endregion

		#region public void Feed(byte[] data)
		/// <summary>
		/// Takes received bytes in chunks of any size, and raises OnAcknowledge for each whole
		/// acknowledge frame. A frame is taken out of the buffer before it is raised.
		/// </summary>
		public void Feed(byte[] data)
		{
			this.buffer.AddRange(data);
			while (true)
			{
				int start = this.buffer.IndexOf(ACK);
				if (start < 0)
				{
					this.buffer.Clear();
					return;
				}
				this.buffer.RemoveRange(0, start);
				if (this.buffer.Count < 3 || this.buffer.Count < this.buffer[2] + 4)
				{
					return;
				}
				int length = this.buffer[2];
				if (checkByte(this.buffer, 1, length + 2) != this.buffer[length + 3])
				{
					this.buffer.RemoveAt(0);
					continue;
				}
				byte remoteAddr = this.buffer[1];
				byte[] receivedBytes = this.buffer.GetRange(3, length).ToArray();
				this.buffer.RemoveRange(0, length + 4);
				if (this.OnAcknowledge != null)
				{
					this.OnAcknowledge(this, new FdcpAcknowledgeEventArgs(remoteAddr, receivedBytes));
				}
			}
		}
		#endregion

		#region public void Reset()
		/// <summary>
		/// Drops a frame that has come only in part.
		/// </summary>
		public void Reset()
		{
			this.buffer.Clear();
		}
		#endregion

		#region private static byte checkByte(List<byte> bytes, int index, int count)
		private static byte checkByte(List<byte> bytes, int index, int count)
		{
			byte check = 0;
			for (int i = index; i < index + count; i++)
			{
				check ^= bytes[i];
			}
			return check;
		}
		#endregion
	}
	#endregion
}
