/*
 * Lists the string forms of the addresses that DNS resolves for this machine's own host name,
 * skipping the IPv4 loopback. The result may be empty.
 */
using System.Collections.Generic;
using System.Net;

namespace Ixririo.Lib.Net
{
	public class NetUtil
	{
		public static List<string> ListLocalAddr()
		{
			List<string> list = new List<string>();
			
			string name = Dns.GetHostName();
			IPHostEntry e = Dns.GetHostEntry(name) ;
			foreach (IPAddress addr in e.AddressList) {
				string s = addr.ToString() ;
				if (s == "127.0.0.1") {
					continue;
				}
				list.Add(s);
			}
			
			return list;
		}
	}
}
