/*
 * Declares a sort entry with no fields, so each instance serializes as an empty element.
 */
namespace ClassicService.DragnetService{
	using System.Web.Services;
	using System.Web.Services.Protocols;
	using System.Xml.Serialization;

	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public class MantisItemQuerySort {
		
		public MantisItemQuerySort() {
		}
	}
}
