/*
 * Adds FileCRC, length, content type and a content stream to the attachment record.
 */
namespace ClassicService.DragnetService{
	using System.Web.Services;
	using System.Web.Services.Protocols;
	using System.Xml.Serialization;

	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public class MantisItemAttachmentFullDetail : MantisItemAttachment {
		public int FileCRC;

		public long FileLength;

		public string ContentType;

		/// <summary>
		/// Typed as this namespace's abstract Stream, not System.IO.Stream, so only a concrete
		/// subclass can be assigned.
		/// </summary>
		public Stream AttStream;

		public MantisItemAttachmentFullDetail() {
		}
	}
}
