/*
 * Serial-port communication provider that keeps a locked list of SerialComNode objects, one per
 * distinct port name. Each node owns a SerialPort that a timer keeps trying to reopen, and it
 * hands received bytes to an Fdcp parser. Nodes come from the add dialog via CreateNodesForm and
 * AddNode, or from saved XML via LoadNode, and are announced through NewNode and ClearNode.
 * Availability is recomputed from the registry port list on QueryNodes and on USB arrival or
 * removal. Each status change of a node info bubbles up as the provider's own StatusChanged.
 */
using System;
using System.IO.Ports;
using System.Xml;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Calderix.Communication
{

	#region public class Plugin : IComProvider
	public class Plugin : IComProvider
	{
		#region Variables
		/// <summary>
		/// Touched both by callers and by event callbacks, so every read or change of the list
		/// happens under lock(this.nodes).
		/// </summary>
		private List<ComNode> nodes = new List<ComNode>();
		/// <summary>
		/// Registry-backed port list reused for availability checks; Refresh must run before
		/// IsAvailable for newly plugged devices to be seen.
		/// </summary>
		private SerialPortEnumeration enumeration = new SerialPortEnumeration();
		#endregion

		#region IComProvider Members
		#region public bool Init()
		public bool Init()
		{
			return true;
		}
		#endregion

		#region public void Run()
		public void Run()
		{
		}
		#endregion

		#region public void QueryNodes()
		public void QueryNodes()
		{
		    this.refreshComPortList();
		}
		#endregion

		#region public void EnableDiscoverNodes()
		public void EnableDiscoverNodes()
		{
		}
		#endregion

		#region public void DisableDiscoverNodes()
		public void DisableDiscoverNodes()
		{
		}
		#endregion

		#region public void UsbDeviceArrived()
		public void UsbDeviceArrived()
		{
			this.refreshComPortList();
		}
		#endregion

		#region public void UsbDeviceRemoved()
		public void UsbDeviceRemoved()
		{
			this.refreshComPortList();
		}
		#endregion

		#region public List<ComNodeInfo> CreateNodesForm()
		public List<ComNodeInfo> CreateNodesForm()
		{
			List<ComNodeInfo> retVal = new List<ComNodeInfo>();
			NewSerialNodeForm newSerialNodeForm = new NewSerialNodeForm();
			// Only an OK result yields an info, and Cancel returns an empty list. SerialPort is
			// non-null here because OK is enabled only for accepted text. The form is disposed in
			// both cases after its values are read.
			if (newSerialNodeForm.ShowDialog() == DialogResult.OK)
			{
				retVal.Add(new SerialComNodeInfo(newSerialNodeForm.SerialPort, newSerialNodeForm.Description));
			}
			newSerialNodeForm.Dispose();
			return retVal;
		}
		#endregion

		#region public void AddNode(ComNodeInfo comNodeInfo)
		public void AddNode(ComNodeInfo comNodeInfo)
		{
			this.addNode(comNodeInfo, true);
		}

		/// <summary>
		/// Adds at most one node per SerialPortName, using an exact string compare. A duplicate or
		/// a non-serial info is ignored silently and raises no event. With checkIfAvailable false,
		/// the port is marked available without consulting the enumeration.
		/// </summary>
		private void addNode(ComNodeInfo comNodeInfo, bool checkIfAvailable)
		{
			SerialComNodeInfo serialComNodeInfo = comNodeInfo as SerialComNodeInfo;
			ComNode newNode = null;
			if(serialComNodeInfo != null)
			{
				bool nodeAlreadyExists = false;
				lock(this.nodes)
				{
					// Casts every element to SerialComNode and scans the whole list even after a
					// match.
					foreach(SerialComNode node in this.nodes)
					{
                        var nodeInfo = node.Info as SerialComNodeInfo;
						if (nodeInfo != null && nodeInfo.SerialPortName == serialComNodeInfo.SerialPortName)
						{
							nodeAlreadyExists = true;
						}
					}
					if (nodeAlreadyExists == false)
					{
						if (checkIfAvailable)
						{
							serialComNodeInfo.SetAvailable(this.enumeration.IsAvailable(serialComNodeInfo.SerialPortName));
						}
                        else
						{
							serialComNodeInfo.SetAvailable(true);
						}
						newNode = new SerialComNode(this, serialComNodeInfo);
						// Subscribed so the info's status changes reach the provider's
						// StatusChanged; RemoveNode and Shutdown detach it again.
						serialComNodeInfo.StatusChanged += new EventHandler(serialComNodeInfo_StatusChanged);
						this.nodes.Add(newNode);
					}
				}
			}
            // NewNode is raised after the lock is released, so handlers do not run while the list
            // lock is held.
            if (newNode != null && this.NewNode != null)
            {
                this.NewNode(this, new NodeChangedEventArgs(newNode));
            }
		}

		/// <summary>
		/// recurs the event to the plugin manager (the plugin manager saves the list and a
		/// communication provider needs to send the StatusChanged event)
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void serialComNodeInfo_StatusChanged(object sender, EventArgs e)
		{
			if(this.StatusChanged != null)
			{
				this.StatusChanged(this, new EventArgs());
			}
		}

		/// <summary>
		/// Refreshes the registry list first, then sets each node's availability. SetAvailable
		/// fires only for nodes whose state flips: unplugging COM3 makes one node unavailable and
		/// raises one event.
		/// </summary>
		private void refreshComPortList()
		{
			// update the list of ports
			this.enumeration.Refresh();
			// check available ports:
			lock (this.nodes)
			{
				foreach (SerialComNode node in nodes)
				{
				    var nodeInfo = node.Info as SerialComNodeInfo;
				    if (nodeInfo != null)
				    {
				        nodeInfo.SetAvailable(this.enumeration.IsAvailable(nodeInfo.SerialPortName));
				    }
				}
			}
		}

		#endregion

		#region public ComNodeInfo LoadNode(XmlTextReader xml)
		/// <summary>
		/// Reads forward until the end tag of a node element and keeps the text of the last element
		/// named serial, if that text has at least one letter or digit and is under 32 characters.
		/// Returns null when no such text was found. For example, &lt;serial&gt;COM5&lt;/serial&gt;
		/// yields an info named COM5, whose availability AddNode sets later.
		/// </summary>
		public ComNodeInfo LoadNode(XmlTextReader xml)
		{
			SerialComNodeInfo comNodeInfo = null;
			string serial = null;
			string currentName = "";
			while (xml.Read())
			{
				if (XmlNodeType.Element == xml.NodeType)
				{
					currentName = xml.Name;
				}
				else if (XmlNodeType.Text == xml.NodeType)
				{
					try
					{
						if (currentName == "serial" &&
							System.Text.RegularExpressions.Regex.IsMatch(xml.Value, "[a-zA-Z0-9]") &&
							xml.Value.Length < 32)
						{
							serial = xml.Value;
						}
					}
					catch
					{
                        // A failure while checking the text discards any value kept earlier.
                        serial = null;
					}
				}
				else if (XmlNodeType.EndElement == xml.NodeType && xml.Name == "node")
				{
					break;
				}
			}

			if (serial != null)
			{
				comNodeInfo = new SerialComNodeInfo(serial);
			}
			return comNodeInfo;
		}
		#endregion

		#region public List<ComNode> GetNodes()
		public List<ComNode> GetNodes()
		{
			lock (this.nodes)
			{
				// Returns a copy so callers can enumerate it without holding the lock while nodes
				// are added or removed.
				return new List<ComNode>(this.nodes);
			}
		}
		#endregion

		#region public event NodeChangedEventHandler NewNode
		public event NodeChangedEventHandler NewNode;
		#endregion

		#region public event NodeChangedEventHandler ClearNode
		public event NodeChangedEventHandler ClearNode;
		#endregion

		#region public event EventHandler StatusChanged
		public event EventHandler StatusChanged;
		#endregion

		#region public void RemoveNode(ComNodeInfo comNodeInfo)
		/// <summary>
		/// Finds the node whose Info equals the given instance under ==. If several match, the last
		/// one wins; if none matches, nothing happens.
		/// </summary>
		public void RemoveNode(ComNodeInfo comNodeInfo)
		{
			SerialComNode serialComNode = null;
			lock (this.nodes)
			{
				foreach (SerialComNode node in this.nodes)
				{
					if (node.Info == comNodeInfo)
					{
						serialComNode = node;
					}
				}
			}
			if (serialComNode != null)
			{
				// ClearNode fires while the node is still in the list and not yet disposed, so
				// handlers can still read its state.
				if (this.ClearNode != null)
				{
					this.ClearNode(this, new NodeChangedEventArgs(serialComNode));
				}
				lock(this.nodes)
				{
					this.nodes.Remove(serialComNode);
				}
				((SerialComNodeInfo)serialComNode.Info).StatusChanged -= new EventHandler(serialComNodeInfo_StatusChanged);
				// A new delegate for the same instance method compares equal, so the -= above
				// removes the original subscription. Disposal then stops the reconnect timer and
				// releases the port.
				serialComNode.Dispose();
			}
		}
		#endregion

		#region public void Shutdown()
		public void Shutdown()
		{
			lock (this.nodes)
			{
				foreach (SerialComNode node in this.nodes)
				{
					((SerialComNodeInfo)node.Info).StatusChanged -= new EventHandler(serialComNodeInfo_StatusChanged);
					node.Dispose();
				}
			}
		}
		#endregion
		#endregion
	}
	#endregion

	#region internal class SerialComNode : ComNode, IDisposable
	/// <summary>
	/// Owns one SerialPort set to 19200 baud, no parity and 8 data bits. Incoming bytes go to an
	/// Fdcp parser, whose acknowledgements complete the pending package and wake the waiting
	/// thread.
	/// </summary>
	internal class SerialComNode : ComNode, IDisposable
	{
		SerialComNodeInfo info;
        System.Threading.Timer reconnectTimer;

		SerialPort serialPort;
		private Fdcp fdcp = new Fdcp();
		#region public SerialComNode(IComProvider provider, SerialComNodeInfo info)
		public SerialComNode(IComProvider provider, SerialComNodeInfo info)
            : base(provider, info)
		{
			this.info = info;
			this.info.Ready();
			info.StatusChanged += new EventHandler(info_StatusChanged);
			this.serialPort = new SerialPort();
			this.serialPort.BaudRate = 19200;
			this.serialPort.Parity = Parity.None;
			this.serialPort.DataBits = 8;
			this.serialPort.DataReceived += new SerialDataReceivedEventHandler(serialPort_DataReceived);
			this.fdcp.OnAcknowledge += new FdcpAcknowledgeEventHandler(fdcp_OnAcknowledge);
			// Tries to open the port at once; afterwards the timer retries every 5000 ms after a
			// first 5000 ms delay. Each attempt does nothing while the port is open or the info is
			// not Active.
			this.reconnect(null);
			this.startThread();

			reconnectTimer = new System.Threading.Timer(new TimerCallback(reconnect),
			    null,
			    5000,
			    5000);
        }
		#endregion

		#region private void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
		/// <summary>
		/// Raised on the SerialPort's event thread. Reads exactly the bytes buffered at that
		/// moment, and if the read throws, those bytes are dropped rather than fed partly to the
		/// parser.
		/// </summary>
		private void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			byte[] data = null;
			try
			{
				int bytesToRead = this.serialPort.BytesToRead;
				data = new byte[bytesToRead];
				this.serialPort.Read(data, 0, bytesToRead);
			}
			catch
			{
			    data = null;
			}
			if (data != null)
			{
				this.fdcp.Feed(data);
			}
		}
		#endregion

		#region private void info_StatusChanged(object sender, EventArgs e)
		/// <summary>
		/// Closes the port when the info becomes inactive and ignores close errors; reopening is
		/// left to the reconnect timer once Active is true again.
		/// </summary>
		private void info_StatusChanged(object sender, EventArgs e)
		{
			if (this.info.Active == false)
			{
				try
				{
					this.serialPort.Close();
				}
				catch
				{}
			}
		}
		#endregion

		#region private void reconnect(object state)
		/// <summary>
		/// Shared by the constructor and the timer callback, so it may run on a timer thread. A
		/// failed open is only logged and is retried on the next tick.
		/// </summary>
		private void reconnect(Object state)
		{
			if (this.serialPort.IsOpen == false && this.info.Active == true)
			{
                SystemLog.Instance.WriteLine(
				    String.Format(
				        "Try to open serial port {0}",
				        info.SerialPortName
				    )
				);
				try
				{
					this.serialPort.PortName = this.info.SerialPortName;
					this.serialPort.Open();
				}
				catch (Exception e)
				{
					SystemLog.Instance.WriteLine(
					    String.Format(
					        "Serial port {0}: {1}",
					        info.SerialPortName,
					        e.Message)
				    );
				}
			}
		}
		#endregion

		#region private void fdcp_OnAcknowledge(object sender, FdcpAcknowledgeEventArgs e)
		/// <summary>
		/// Accepts an acknowledgement only if a package is pending and the reply's RemoteAddr
		/// equals its DeviceAddr. Otherwise the reply is dropped without resetting the parser.
		/// </summary>
		private void fdcp_OnAcknowledge(object sender, FdcpAcknowledgeEventArgs e)
		{
			DataPackage package = this.currentPackage;
			if (package == null)
			{
				return;
			}
			if (package.DeviceAddr != e.RemoteAddr)
			{
				return;
			}
			this.fdcp.Reset();
			this.time.Stop();
			this.idle = false;
			// Elapsed time is read after stopping the clock, so the logged round trip (for example
			// 42 ms) is the same value passed to acknowledge.
			int ms = (int) this.time.ElapsedMilliseconds;
			SystemLog.Instance.WriteLine(
				String.Format(
					"{6} {0} {1} received {2} bytes from id {3} RXDATA {4} ({5}ms)",
					this.Info.Plugin,
					this.Info.Name,
					e.ReceivedBytes.Length,
					e.RemoteAddr,
					SystemLog.GetHexString(e.ReceivedBytes), ms,
					package.SendId
				)
			);
			this.acknowledge(package, e.ReceivedBytes, ms);
			// Monitor.Pulse requires holding the lock; it wakes one thread waiting on lockObject
			// after the reply has been delivered.
			lock(this.lockObject)
			{
				Monitor.Pulse(this.lockObject);
			}
		}
		#endregion

		#region protected override bool transmit(DataPackage package)
		/// <summary>
		/// Returns false without writing when the port is closed. Otherwise it frames the package
		/// through fdcp.Send, using the data length as the size, and writes the frame in one call.
		/// </summary>
		protected override bool transmit(DataPackage package)
		{
			if (this.serialPort.IsOpen == false)
			{
				SystemLog.Instance.WriteLine(
					String.Format(
						"{0} {1} Serial Port not ready",
						this.Info.Plugin, this.Info.Name)
				);
				return false;
			}
			SystemLog.Instance.WriteLine(
				String.Format(
					"{7} {0} {1} sending command {2} to id {3} MSB {4} LSB {5} TXDATA {6}",
					this.Info.Plugin,
					this.Info.Name,
					package.Command,
					package.DeviceAddr,
					package.Addr_msb,
					package.Addr_lsb,
					SystemLog.GetHexString(package.Data),
					package.SendId
				)
			);
			byte[] data = this.fdcp.Send(package.DeviceAddr, package.Data.Length, package.Command, package.Addr_msb, package.Addr_lsb, package.Data);
			this.serialPort.Write(data, 0, data.Length);
			return true;
		}
		#endregion

		#region public override void Close()
		/// <summary>
		/// Neither Close nor Open touches the port directly. They change GlobalEnabled, which
		/// raises StatusChanged only on a change, and info_StatusChanged and reconnect then act on
		/// info.Active.
		/// </summary>
		public override void Close()
		{
			this.info.GlobalEnabled = false;
		}
		#endregion

		#region public override void Open()
		public override void Open()
		{
			this.info.GlobalEnabled = true;
		}
		#endregion

		#region public void Dispose()
		/// <summary>
		/// Stops the reconnect timer, closes the port and lets go of the info's StatusChanged.
		/// </summary>
		public void Dispose()
		{
			this.info.StatusChanged -= new EventHandler(info_StatusChanged);
			// The timer is disposed before the port so periodic reconnect attempts stop first.
			this.reconnectTimer.Dispose();
			this.serialPort.Dispose();
		}
		#endregion
	}
	#endregion

	#region internal class SerialComNodeInfo : ComNodeInfo
	/// <summary>
	/// Identifies a serial node by its port name, which is kept in the base name field, under the
	/// plugin name Serial.
	/// </summary>
	internal class SerialComNodeInfo : ComNodeInfo
	{
		#region public SerialComNodeInfo(string serial)
		public SerialComNodeInfo(string serial)
			: base("Serial")
		{
			this.name = serial;
		}
		#endregion

		#region public SerialComNodeInfo(string serial, string description)
		public SerialComNodeInfo(string serial, string description)
			: base("Serial")
		{
			this.name = serial;
			this.Description = description;
		}
		#endregion

		#region public string SerialPortName
		public string SerialPortName
		{
			get
			{
				return this.name;
			}
		}
		#endregion

		#region public void SetAvailable(bool available)
		/// <summary>
		/// Raises StatusChanged only on a real change, so repeated refreshes with the same result
		/// stay quiet.
		/// </summary>
		public void SetAvailable(bool available)
		{
			if (this.available != available)
			{
				this.available = available;
				if (this.StatusChanged != null)
				{
					this.StatusChanged(this, new EventArgs());
				}
			}
		}
		#endregion

		#region public override bool IsEqualNode(ComNodeInfo comNodeInfo)
		/// <summary>
		/// Compares port names case-sensitively, unlike SerialPortEnumeration.IsAvailable, which
		/// ignores case.
		/// </summary>
		public override bool IsEqualNode(ComNodeInfo comNodeInfo)
		{
			SerialComNodeInfo serialComNodeInfo = comNodeInfo as SerialComNodeInfo;
			if (serialComNodeInfo == null)
			{
				return false;
			}
			if (this.SerialPortName == serialComNodeInfo.SerialPortName)
			{
				return true;
			}
			return false;
		}
		#endregion

		#region public override bool Enabled
		public override bool Enabled
		{
			get
			{
				return base.Enabled;
			}
			// Unlike GlobalEnabled, this setter raises StatusChanged even when the value is
			// unchanged.
			set
			{
				base.Enabled = value;
				if (this.StatusChanged != null)
				{
					this.StatusChanged(this, new EventArgs());
				}
			}
		}
		#endregion
		
		#region public virtual bool GlobalEnabled
		public virtual bool GlobalEnabled
		{
			get
			{
				return this.globalEnabled;
			}
			set
			{
				if (this.globalEnabled != value)
				{
					this.globalEnabled = value;
					if (this.StatusChanged != null)
					{
						this.StatusChanged(this, new EventArgs());
					}
				}
			}
		}
		#endregion

		#region public void Ready()
		public void Ready()
		{
			this.waiting = false;
		}
		#endregion

		#region public event EventHandler StatusChanged
		public event EventHandler StatusChanged;
		#endregion

		#region public override void SaveXML(XmlTextWriter xml)
		/// <summary>
		/// Writes &lt;serial&gt;name&lt;/serial&gt;; LoadNode reads this element back with its
		/// character and length checks.
		/// </summary>
		public override void SaveXML(XmlTextWriter xml)
		{
			xml.WriteStartElement("serial");
			xml.WriteString(this.SerialPortName);
			xml.WriteEndElement();
		}
		#endregion
	}
	#endregion
}
