/*
 * XML-serializable category record that links a label to a developer and a project, by ID and by
 * name.
 */
using System.Xml.Serialization;

namespace ClassicService.DragnetService
{
	[XmlType(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public class MantisCategory
	{
		public int ID;
		public string Label;
		public int DeveloperID;
		public int ProjectID;
		public string ProjectName;
		public string DeveloperName;
	}
}
