/*
 * XML-serializable base item record: numeric reference IDs, text fields, custom strings and audit
 * timestamps, all written as public fields.
 */
using System;
using System.Xml.Serialization;

namespace ClassicService.DragnetService
{
	/// <summary>
	/// The XmlInclude attributes let XmlSerializer read and write the three derived item types
	/// wherever MantisItemBase is the declared type.
	/// </summary>
	[XmlType(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	[XmlInclude(typeof(global::ClassicService.DragnetService.MantisItem))]
	[XmlInclude(typeof(global::ClassicService.DragnetService.MantisItemFullDetail))]
	[XmlInclude(typeof(global::ClassicService.DragnetService.MantisItemExpanded))]
	public class MantisItemBase : ItemPost
	{
		public int TypeID;
		public int PlatformID;
		public string Description;
		public int StatusID;
		public int AssigneeID;
		public int ProjectID;
		public int CategoryID;
		public int MilestoneID;
		public int PriorityID;
		public int TimeEstimateID;
		public DateTime Created;
		public DateTime LastModified;
		public int ReporterID;
		public string Details;
		public string Version;
		public string Custom1;
		public string Custom2;
		/// <summary>
		/// LastModified and LastCommented each pair a timestamp with a user ID and a user name.
		/// </summary>
		public int LastModifiedUID;
		public string LastModifiedUser;
		public DateTime LastCommented;
		public int LastCommentedUID;
		public string LastCommentedUser;
	}
}
