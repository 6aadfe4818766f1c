/*
 * Holds search criteria for item queries: a date range, keyword options, lists of allowed values
 * per attribute, free-text fields and a sort order.
 */
namespace ClassicService.DragnetService{
	using System;
	using System.Web.Services;
	using System.Web.Services.Protocols;
	using System.Xml.Serialization;

	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public class MantisItemQueryFilter {
		public byte DateItemAreas;

		public int RowLimit;

		public bool CaseSensitiveKeywords;

		public bool AllInclusiveKeywords;

		/// <summary>
		/// DateTime cannot be null, so an unset date stays DateTime.MinValue.
		/// </summary>
		public System.DateTime DateFrom;

		public System.DateTime DateTo;

		public string Keywords;

		public byte KeywordAreas;

		/// <summary>
		/// Each int array is null until assigned, because the constructor creates none.
		/// </summary>
		public int[] Types;

		public int[] Statuses;

		public int[] Priorities;

		public int[] Assignees;

		public int[] Reporters;

		public int[] TimeEstimates;

		public int[] Projects;

		public int[] Platforms;

		public string Version;

		public string CustomLabel1;

		public string CustomLabel2;

		public int ProjectLevelFilterID;

		public int[] Categories;

		public int[] Milestones;

		public MantisItemQuerySort[] Sorts;

		public MantisItemQueryFilter() {
		}
	}
}
