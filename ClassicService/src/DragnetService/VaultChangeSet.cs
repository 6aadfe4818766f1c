/*
 * Groups a set of changed items under RepID and TxID, with a status code for the whole set.
 */
namespace ClassicService.DragnetService{
	using System.Web.Services;
	using System.Web.Services.Protocols;
	using System.Xml.Serialization;

	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public class VaultChangeSet {
		
		public int RepID;
		
		public long TxID;
		
		/// <summary>
		/// Null until assigned, because the constructor creates no array.
		/// </summary>
		public VaultChangeSetItem[] VaultChangeSetItems;
		
		public int StatusCode;

		public VaultChangeSet() {
		}
	}
}
