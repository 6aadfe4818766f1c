/*
 * Abstract base for the namespace's stream type, exposing only Position; its base resolves to the
 * local MarshalByRefObject, not System's.
 */
namespace ClassicService.DragnetService{
	using System;
	using System.Web.Services;
	using System.Web.Services.Protocols;
	using System.Xml.Serialization;

	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public abstract class Stream : MarshalByRefObject {
		
		public long Position;
		
		protected Stream() {
		}
	}
}
