/*
 * Defines a SOAP header holding one Token string; deriving from SoapHeader lets it be attached to
 * web service calls rather than the message body.
 */
namespace ClassicService.DragnetService{
	using System.Web.Services;
	using System.Web.Services.Protocols;
	using System.Xml.Serialization;

	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	[System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.dorlaren.com/schemas/dragnet", IsNullable=false)]
	public class DragnetAuth : System.Web.Services.Protocols.SoapHeader {
		
		public string Token;
		public DragnetAuth() {
		}
	}
}
