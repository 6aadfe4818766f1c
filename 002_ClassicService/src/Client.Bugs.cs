using System;

namespace ClassicService
{
	public partial class Client
	{
		private void GetBugs(ProtocolMessage messageIn, ProtocolMessage messageOut) { messageOut.Number = 407; messageOut.Send(_socket); }
		private void UpdateBugs(ProtocolMessage messageIn, ProtocolMessage messageOut) { messageOut.Number = 407; messageOut.Send(_socket); }
	}
}
