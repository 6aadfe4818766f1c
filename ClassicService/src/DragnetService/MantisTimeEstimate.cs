/*
 * XML-serializable estimate record that pairs an hour count with a label, an ID and a DbStatus.
 */
using System.Xml.Serialization;

namespace ClassicService.DragnetService
{
	[XmlType(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public class MantisTimeEstimate
	{
		public int Hours;
		public int ID;
		public string Label;
		public DbStatus Status;
	}
}
