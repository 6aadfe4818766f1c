/*
 * XML-serializable group record holding its member users, its owning project and a DbStatus value.
 */
using System.Xml.Serialization;

namespace ClassicService.DragnetService
{
	[XmlType(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public class MantisGroup
	{
		public int ID;
		public string Name;
		public string Description;
		public MantisUser[] Members;
		public int ProjectID;
		public string ProjectName;
		public DbStatus Status;
	}
}
