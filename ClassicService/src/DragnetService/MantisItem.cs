using System.Xml.Serialization;

namespace ClassicService.DragnetService
{
	[XmlType(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public class MantisItem : MantisItemBase
	{
		/// <summary>
		/// Set to attach a comment; left null, no comment element is written.
		/// </summary>
		public MantisItemComment ChangeComment;//set to attach a comment to the item.
		public MantisItemAttachmentFullDetail[] AddedAttachments;
		/// <summary>
		/// Plain attachment records are used here, unlike the full-detail records for added
		/// attachments.
		/// </summary>
		public MantisItemAttachment[] DeletedAttachments;
	}
}
