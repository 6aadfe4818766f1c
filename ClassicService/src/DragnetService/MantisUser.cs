/*
 * XML-serializable user account record with login, contact, authentication and default-project
 * settings, plus the groups it belongs to.
 */
using System.Xml.Serialization;

namespace ClassicService.DragnetService
{
	[XmlType(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public class MantisUser
	{
		public int ID;
		public string Login;
		public string Name;
		public string Email;
		public string Password;
		public int AuthScheme;
		public bool HtmlEmail;
		public int DefaultProject;
		public bool Active;
		public MantisGroup[] Groups;
	}
}
