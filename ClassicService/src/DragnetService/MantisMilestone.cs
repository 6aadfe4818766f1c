/*
 * XML-serializable milestone record with a goal date, an active flag and its owning project ID.
 */
using System;
using System.Xml.Serialization;

namespace ClassicService.DragnetService
{
	[XmlType(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public class MantisMilestone
	{
		public int ID;
		public string Name;
		public string Description;
		public DateTime GoalDate;
		public bool Active;
		public int ProjectID;
	}
}
