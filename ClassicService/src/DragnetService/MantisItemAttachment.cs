/*
 * Describes one attachment by its numbers, file name, description and status code, without the
 * file's contents.
 */
namespace ClassicService.DragnetService{
	using System.Web.Services;
	using System.Web.Services.Protocols;
	using System.Xml.Serialization;
	using System.ComponentModel;

	/// <summary>
	/// XmlInclude lets a member typed as this class hold the full-detail subclass, which is then
	/// marked with xsi:type.
	/// </summary>
	[System.Xml.Serialization.XmlIncludeAttribute(typeof(MantisItemAttachmentFullDetail))]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public class MantisItemAttachment {
		
		public int MsgID;
		
		public int AttID;
		
		public string FileName;
		
		public string Description;
		
		public int StatusCode;
		
		public MantisItemAttachment() {
		}
	}
}
