/*
 * Carries one recorded field change as a serializable record: who changed it, when, and the
 * field's old and new values as strings.
 */
namespace ClassicService.DragnetService{
	using System;
	using System.Web.Services;
	using System.Web.Services.Protocols;
	using System.Xml.Serialization;

	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public class AuditTrail {
		
		public int ID;
		
		public int UID;
		
		public string UserLogin;
		
		public System.DateTime WhenChanged;
		
		public string FieldName;
		
		public string OldValue;
		
		public string NewValue;
		
		public AuditTrail() {
		}
	}
}
