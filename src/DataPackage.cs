/*
 * Carries one command's address bytes and data out to a node, and carries the answer back. Each
 * package gets a process-wide sequence number when it is built. The answer's bytes and time are
 * filled in later by Acknowledge, which then raises Acknowledged for any handler.
 */
using System;
using System.Threading;

namespace Calderix.Communication
{
	#region public class DataPackage
	/// <summary>
	/// One command to a device, and the device's answer once it has come.
	/// </summary>
	public class DataPackage
	{
		#region Variables
		/// <summary>
		/// Shared by every package. Interlocked.Increment makes the ids unique and increasing
		/// across threads, starting at 1, until the counter wraps past int.MaxValue.
		/// </summary>
		private static int lastSendId = 0;
		private byte deviceAddr;
		private byte command;
		private byte addr_msb;
		private byte addr_lsb;
		private byte[] data;
		private int sendId;
		private byte[] receivedBytes;
		private int milliseconds;
		#endregion

		#region public DataPackage(byte deviceAddr, byte command, byte addr_msb, byte addr_lsb, byte[] data)
		public DataPackage(byte deviceAddr, byte command, byte addr_msb, byte addr_lsb, byte[] data)
		{
			this.deviceAddr = deviceAddr;
			this.command = command;
			this.addr_msb = addr_msb;
			this.addr_lsb = addr_lsb;
			// Kept by reference, so later changes to this array, made through Data or otherwise,
			// are what gets sent.
			this.data = data;
			this.sendId = Interlocked.Increment(ref lastSendId);
		}
		#endregion

		#region public byte DeviceAddr
		public byte DeviceAddr
		{
			get
			{
				return this.deviceAddr;
			}
		}
		#endregion

		#region public byte Command
		public byte Command
		{
			get
			{
				return this.command;
			}
		}
		#endregion

		#region public byte Addr_msb
		public byte Addr_msb
		{
			get
			{
				return this.addr_msb;
			}
		}
		#endregion

		#region public byte Addr_lsb
		public byte Addr_lsb
		{
			get
			{
				return this.addr_lsb;
			}
		}
		#endregion

		#region public byte[] Data
		public byte[] Data
		{
			get
			{
				return this.data;
			}
		}
		#endregion

		#region public int SendId
		public int SendId
		{
			get
			{
				return this.sendId;
			}
		}
		#endregion

		#region public byte[] ReceivedBytes
		/// <summary>
		/// Null until the package has been acknowledged.
		/// </summary>
		public byte[] ReceivedBytes
		{
			get
			{
				return this.receivedBytes;
			}
		}
		#endregion

		#region public int Milliseconds
		/// <summary>
		/// The time from sending the package to its acknowledge.
		/// </summary>
		public int Milliseconds
		{
			get
			{
				return this.milliseconds;
			}
		}
		#endregion

		#region public event EventHandler Acknowledged
		public event EventHandler Acknowledged;
		#endregion

		#region internal void Acknowledge(byte[] receivedBytes, int milliseconds)
		internal void Acknowledge(byte[] receivedBytes, int milliseconds)
		{
			// Both values are stored before the event is raised, so handlers can read them from
			// the sender.
			this.receivedBytes = receivedBytes;
			this.milliseconds = milliseconds;
			if (this.Acknowledged != null)
			{
				this.Acknowledged(this, new EventArgs());
			}
		}
		#endregion
	}
	#endregion
}
