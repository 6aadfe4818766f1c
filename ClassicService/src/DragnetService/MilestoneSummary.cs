/*
 * XML-serializable milestone header with a goal date, holding an array of SummaryItem rows.
 */
using System;
using System.Xml.Serialization;

namespace ClassicService.DragnetService
{
	[XmlType(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public class MilestoneSummary
	{
		public int MilestoneID;
		public string Milestone;
		public DateTime GoalDate;

		public SummaryItem[] SummaryRows;
	}
}
