/*
 * Defines what a host asks of a communication plug-in, and the event data the plug-in uses to
 * report nodes. A provider builds nodes from dialog results or saved XML, keeps them, and reports
 * additions and removals through NewNode and ClearNode. It signals other changes with
 * StatusChanged. The example host calls Init and Run first and Shutdown last.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace Calderix.Communication
{
	#region public delegate void NodeChangedEventHandler(object sender, NodeChangedEventArgs e)
	public delegate void NodeChangedEventHandler(object sender, NodeChangedEventArgs e);
	#endregion

	#region public class NodeChangedEventArgs : EventArgs
	public class NodeChangedEventArgs : EventArgs
	{
		private ComNode node;

		#region public NodeChangedEventArgs(ComNode node)
		public NodeChangedEventArgs(ComNode node)
		{
			this.node = node;
		}
		#endregion

		#region public ComNode Node
		public ComNode Node
		{
			get
			{
				return this.node;
			}
		}
		#endregion
	}
	#endregion

	#region public interface IComProvider
	/// <summary>
	/// A communication provider, loaded by the host application as a plug-in.
	/// </summary>
	public interface IComProvider
	{
		bool Init();
		void Run();
		void QueryNodes();
		void EnableDiscoverNodes();
		void DisableDiscoverNodes();
		void UsbDeviceArrived();
		void UsbDeviceRemoved();
		/// <summary>
		/// Returns node infos for the caller to pass to AddNode; the example host adds each one.
		/// </summary>
		List<ComNodeInfo> CreateNodesForm();
		void AddNode(ComNodeInfo comNodeInfo);
		/// <summary>
		/// Reads one node from a reader positioned on a node element. The tests show it returns
		/// null for an unreadable serial name.
		/// </summary>
		ComNodeInfo LoadNode(XmlTextReader xml);
		List<ComNode> GetNodes();
		event NodeChangedEventHandler NewNode;
		event NodeChangedEventHandler ClearNode;
		event EventHandler StatusChanged;
		void RemoveNode(ComNodeInfo comNodeInfo);
		void Shutdown();
	}
	#endregion
}
