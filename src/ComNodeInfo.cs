/*
 * Holds one node's identity and the flags that decide whether it may use its connection.
 * Subclasses set name, available, globalEnabled and waiting through the protected fields, and
 * supply equality and XML saving. The user's Enabled flag and Description are public.
 */
using System;
using System.Xml;

namespace Calderix.Communication
{
	#region public abstract class ComNodeInfo
	/// <summary>
	/// What a provider knows of one of its nodes, and what it saves of it.
	/// </summary>
	public abstract class ComNodeInfo
	{
		#region Variables
		protected string name;
		protected bool available;
		/// <summary>
		/// Defaults to true. With enabled also true, a new info needs only available set and
		/// waiting cleared to become Active.
		/// </summary>
		protected bool globalEnabled = true;
		/// <summary>
		/// Starts true, so a new info reads as not Active until a subclass clears it.
		/// </summary>
		protected bool waiting = true;
		private bool enabled = true;
		private string plugin;
		private string description;
		#endregion

		#region public ComNodeInfo(string plugin)
		public ComNodeInfo(string plugin)
		{
			this.plugin = plugin;
		}
		#endregion

		#region public string Plugin
		public string Plugin
		{
			get
			{
				return this.plugin;
			}
		}
		#endregion

		#region public string Name
		public string Name
		{
			get
			{
				return this.name;
			}
		}
		#endregion

		#region public string Description
		public string Description
		{
			get
			{
				return this.description;
			}
			set
			{
				this.description = value;
			}
		}
		#endregion

		#region public virtual bool Enabled
		public virtual bool Enabled
		{
			get
			{
				return this.enabled;
			}
			set
			{
				this.enabled = value;
			}
		}
		#endregion

		#region public bool Active
		/// <summary>
		/// The node may use its connection only while this is true.
		/// </summary>
		public bool Active
		{
			get
			{
				// Reads Enabled through the property, so a subclass override takes part. Any one
				// flag off, or waiting still true, gives false.
				return this.Enabled && this.globalEnabled && this.available && this.waiting == false;
			}
		}
		#endregion

		#region public abstract bool IsEqualNode(ComNodeInfo comNodeInfo)
		public abstract bool IsEqualNode(ComNodeInfo comNodeInfo);
		#endregion

		#region public abstract void SaveXML(XmlTextWriter xml)
		public abstract void SaveXML(XmlTextWriter xml);
		#endregion
	}
	#endregion
}
