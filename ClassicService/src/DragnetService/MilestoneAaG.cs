/*
 * Defines two XML-serializable types: per-milestone integer counts, and SummaryItem, an empty type
 * used as the row element of MilestoneSummary.
 */
using System.Xml.Serialization;

namespace ClassicService.DragnetService
{
	[XmlType(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public class MilestoneAaG
	{
		public int MilestoneID;
		public string Milestone;
		public int OpenItems;
		public int HoursRemaining;
		public int NotEstimated;
		public int Urgent;
		public int Unassigned;
		public int MyItems;
	}

	[XmlType(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public class SummaryItem
	{}
}
