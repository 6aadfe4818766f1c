using System;

namespace ClassicService
{
	public partial class Client
	{
		private void GetFileHistory(ProtocolMessage messageIn, ProtocolMessage messageOut) { messageOut.Number = 407; messageOut.Send(_socket); }
		private void GetProjectHistory(ProtocolMessage messageIn, ProtocolMessage messageOut) { messageOut.Number = 407; messageOut.Send(_socket); }
		private void AddLabel(ProtocolMessage messageIn, ProtocolMessage messageOut) { messageOut.Number = 407; messageOut.Send(_socket); }
		private void Search(ProtocolMessage messageIn, ProtocolMessage messageOut) { messageOut.Number = 407; messageOut.Send(_socket); }
		private void GetProperties(ProtocolMessage messageIn, ProtocolMessage messageOut) { messageOut.Number = 407; messageOut.Send(_socket); }
		private void SetProperties(ProtocolMessage messageIn, ProtocolMessage messageOut) { messageOut.Number = 407; messageOut.Send(_socket); }
		private void PinFile(ProtocolMessage messageIn, ProtocolMessage messageOut) { messageOut.Number = 407; messageOut.Send(_socket); }
		private void UnpinFile(ProtocolMessage messageIn, ProtocolMessage messageOut) { messageOut.Number = 407; messageOut.Send(_socket); }
	}
}
