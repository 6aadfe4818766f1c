/*
 * XML-serializable lookup record made of an ID, a label and a DbStatus.
 */
using System.Xml.Serialization;

namespace ClassicService.DragnetService
{
	[XmlType(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public class MantisItemType
	{
		public int ID;
		public string Label;
		public DbStatus Status;
	}
}
