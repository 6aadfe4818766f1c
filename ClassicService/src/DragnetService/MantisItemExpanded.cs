/*
 * Extends the base item with text fields, a milestone date and an hour count, all serialized as
 * XML.
 */
using System;
using System.Xml.Serialization;

namespace ClassicService.DragnetService
{
	/// <summary>
	/// Registers MantisItemFullDetail so it can be serialized where this type is declared.
	/// </summary>
	[XmlType(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	[XmlInclude(typeof(global::ClassicService.DragnetService.MantisItemFullDetail))]
	public class MantisItemExpanded : MantisItemBase
	{
		public string Type;
		public string Status;
		public string Assignee;
		public string Project;
		public string Category;
		public string Milestone;
		public string Priority;

		public string Platform;
		public string TimeEstimate;
		public string Reporter;

		public DateTime MilestoneDate;

		public int TimeEstimateHours;
	}
}
