using System.Xml.Serialization;

namespace ClassicService.DragnetService
{
	// This adds properties for attachments and comments.
	[XmlType(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public class MantisItemFullDetail : MantisItemExpanded
	{
		/// <summary>
		/// Arrays left null are omitted from the XML rather than sent empty.
		/// </summary>
		public MantisItemAttachment[] Attachments;
		public MantisItemComment[] Comments;
	}
}
