namespace ClassicService.DragnetService
{
	public class DragnetWebService : System.Web.Services.Protocols.SoapHttpClientProtocol
	{
	}
}
