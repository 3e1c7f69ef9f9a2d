/*
 * Lists every unicast address of every interface returned by the injected IIpHelper, flattened
 * into one list. Each address is paired with its adapter's physical address text and its duplicate
 * address detection state.
 */
using System.Net;
using System.Net.NetworkInformation;

using System.Collections.Generic;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
	class WinIPHelper
	{
		private readonly IIpHelper ipHelper;

		internal WinIPHelper(IIpHelper ipHelper) => this.ipHelper = ipHelper;

		public List<AdapterAddress> GetIPsDadState()
		{
			List<AdapterAddress> adapterList = new List<AdapterAddress>();


			NetworkInterface[] adapters = ipHelper.GetAllNetworkInterfaces();
			foreach( NetworkInterface ni in adapters )
			{
				UnicastIPAddressInformationCollection uniCast = ni.GetIPProperties().UnicastAddresses;
				// Read once per interface and shared by all of its addresses.
				string physicalAddress = ni.GetPhysicalAddress().ToString();
				foreach( UnicastIPAddressInformation uc in uniCast )
				{
					adapterList.Add( new AdapterAddress() { AdapterPhysicalAddress = physicalAddress, IPAddress = uc.Address, DadState = uc.GetDadState() } );
				}

			}

			return adapterList;
		}

		/// <summary>
		/// One entry per unicast address; an interface without unicast addresses yields none.
		/// </summary>
		public class AdapterAddress
		{
			public string AdapterPhysicalAddress;
			public IPAddress IPAddress;
			public DuplicateAddressDetectionState DadState;
		}

	}
}
