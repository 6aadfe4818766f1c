/*
 * XML-serializable project record made of a name, a description, an active flag and an ID.
 */
using System.Xml.Serialization;

namespace ClassicService.DragnetService
{
	[XmlType(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public class MantisProject
	{
		public string Name;
		public string Description;
		public bool Active;
		public int ID;
	}
}
