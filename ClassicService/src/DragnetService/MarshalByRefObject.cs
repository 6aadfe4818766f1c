/*
 * Declares an abstract base with no fields that, inside this namespace, takes precedence over
 * System.MarshalByRefObject; XmlInclude registers Stream as its subtype.
 */
namespace ClassicService.DragnetService{
	using System;
	using System.Web.Services;
	using System.Web.Services.Protocols;
	using System.Xml.Serialization;

	[System.Xml.Serialization.XmlIncludeAttribute(typeof(Stream))]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public abstract class MarshalByRefObject {
		
		protected MarshalByRefObject() {
		}
	}
}
