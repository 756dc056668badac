/*
 * Lists the system's serial port names from the registry and answers case-insensitive lookups
 * against that list. The list is filled on construction and refilled in place by each Refresh, so
 * holders of GetComPortList see the changes.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;

namespace Calderix.Communication
{
	public class SerialPortEnumeration
	{
		List<String> comPortList = new List<String>();

		#region public SerialPortEnumeration()
		public SerialPortEnumeration()
		{
			this.Refresh();
		}
		#endregion

		#region public List<String> GetComPortList()
		public List<String> GetComPortList()
		{
			return this.comPortList;
		}
		#endregion

		#region public void Refresh()
		public void Refresh()
		{
			// Any error keeps whatever was collected before it, possibly an empty list.
			try
			{
				this.comPortList.Clear();
				// Under this key the value data, not the value names, hold the port names;
				// non-string values are skipped.
				RegistryKey serialCommKey = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
				if (serialCommKey != null)
				{
					foreach (string valueName in serialCommKey.GetValueNames())
					{
						if (serialCommKey.GetValueKind(valueName) == RegistryValueKind.String)
						{
							this.comPortList.Add((String)serialCommKey.GetValue(valueName));
						}
					}
					serialCommKey.Close();
				}
			}
			catch
			{}
		}
		#endregion

		#region public bool IsAvailable(String comPortName)
		/// <summary>
		/// Compares lower-cased names, so com3 matches COM3.
		/// </summary>
		public bool IsAvailable(String comPortName)
		{
			bool retVal = false;
			foreach (String portName in this.GetComPortList())
			{
				if(portName.ToLower() == comPortName.ToLower())
				{
					retVal = true;
				}
			}
			return retVal;
		}
		#endregion
	}

}
