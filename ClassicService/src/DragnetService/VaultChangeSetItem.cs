/*
 * Records one changed item by its full path, ID, version and ObjVerID; all four fields serialize
 * as XML elements in the shared namespace.
 */
namespace ClassicService.DragnetService{
	using System;
	using System.Web.Services;
	using System.Web.Services.Protocols;
	using System.Xml.Serialization;

	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public class VaultChangeSetItem {

		public string FullPath;
		
		public long ID;
		
		public long Version;
		
		public long ObjVerID;

		public VaultChangeSetItem() {
		}
	}
}
