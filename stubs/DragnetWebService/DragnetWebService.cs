// Stand-in for the bug-tracking web service (DragnetWebService.asmx): the web methods that
// ClassicService's DragnetWebService proxy calls, and no others, over DragnetStore's data file.
using System;
using System.Collections.Generic;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using ClassicService.DragnetService;

namespace DragnetWebServiceStub
{
	[WebService(Namespace = XmlNamespace, Description = "Stand-in for the bug-tracking web service")]
	[WebServiceBinding(Name = "DragnetWebServiceSoap", Namespace = XmlNamespace)]
	public class DragnetWebService : WebService
	{
		public const string XmlNamespace = "http://www.dorlaren.com/schemas/dragnet";

		/// <summary>Logged-in tokens and their user ids, for this process's life.</summary>
		private static readonly Dictionary<string, int> _tokens = new Dictionary<string, int>();

		public DragnetAuth DragnetAuthValue;

		/// <summary>
		/// A token for the DragnetAuth header, or an empty string when the login or password is
		/// wrong.
		/// </summary>
		[WebMethod]
		[SoapDocumentMethod(XmlNamespace + "/Login", RequestNamespace = XmlNamespace, ResponseNamespace = XmlNamespace)]
		public string Login(string login, string password)
		{
			MantisUser user = DragnetStore.Use(s => s.FindUser(login, password));
			if (user == null)
				return "";
			string token = Guid.NewGuid().ToString("N");
			lock (_tokens)
			{
				_tokens[token] = user.ID;
			}
			return token;
		}

		[WebMethod]
		[SoapHeader("DragnetAuthValue")]
		[SoapDocumentMethod(XmlNamespace + "/QueryMyItems", RequestNamespace = XmlNamespace, ResponseNamespace = XmlNamespace)]
		public MantisItemExpanded[] QueryMyItems(MantisItemQueryFilter filter)
		{
			int userId = CheckToken();
			return DragnetStore.Use(s => s.ItemsAssignedTo(userId));
		}

		[WebMethod]
		[SoapHeader("DragnetAuthValue")]
		[SoapDocumentMethod(XmlNamespace + "/GetStatusList", RequestNamespace = XmlNamespace, ResponseNamespace = XmlNamespace)]
		public MantisStatus[] GetStatusList()
		{
			CheckToken();
			return DragnetStore.Use(s => s.Statuses());
		}

		/// <summary>
		/// Attaches item.ChangeComment when set and moves the item to item.StatusID when not 0;
		/// the item's other fields are left as stored.
		/// </summary>
		[WebMethod]
		[SoapHeader("DragnetAuthValue")]
		[SoapDocumentMethod(XmlNamespace + "/UpdateItem", RequestNamespace = XmlNamespace, ResponseNamespace = XmlNamespace)]
		public void UpdateItem(MantisItem item)
		{
			int userId = CheckToken();
			if (item == null)
				throw Fault("No item given");
			string error = DragnetStore.Use(s =>
			{
				MantisUser user = s.FindUser(userId);
				if (user == null)
					return "The logged-in user no longer exists";
				return s.UpdateItem(item.ID, item.StatusID, item.ChangeComment, user);
			});
			if (error != null)
				throw Fault(error);
		}

		private int CheckToken()
		{
			int userId;
			string token = DragnetAuthValue == null ? null : DragnetAuthValue.Token;
			lock (_tokens)
			{
				if (token != null && _tokens.TryGetValue(token, out userId))
					return userId;
			}
			throw Fault("Not logged in: missing or unknown DragnetAuth token");
		}

		private static SoapException Fault(string message)
		{
			return new SoapException(message, SoapException.ClientFaultCode);
		}
	}
}
