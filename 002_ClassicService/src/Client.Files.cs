using System;

namespace ClassicService
{
	public partial class Client
	{
		private void GetProject(ProtocolMessage messageIn, ProtocolMessage messageOut, bool bCheckout) { messageOut.Number = 407; messageOut.Send(_socket); }
		private void GetFileInfo(ProtocolMessage messageIn, ProtocolMessage messageOut) { messageOut.Number = 407; messageOut.Send(_socket); }
		private void LockFile(ProtocolMessage messageIn, ProtocolMessage messageOut) { messageOut.Number = 407; messageOut.Send(_socket); }
		private void UnlockFile(ProtocolMessage messageIn, ProtocolMessage messageOut) { messageOut.Number = 407; messageOut.Send(_socket); }
		private void Checkin(ProtocolMessage messageIn, ProtocolMessage messageOut) { messageOut.Number = 407; messageOut.Send(_socket); }
		private void Branch(ProtocolMessage messageIn, ProtocolMessage messageOut) { messageOut.Number = 407; messageOut.Send(_socket); }
	}
}
