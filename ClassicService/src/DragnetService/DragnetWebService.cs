namespace ClassicService.DragnetService
{
	using System;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Web.Services;
	using System.Web.Services.Description;
	using System.Web.Services.Protocols;
	using System.Xml.Serialization;

	/// <summary>
	/// Client proxy of the bug-tracking web service (DragnetWebService.asmx), holding only the web
	/// methods that Client.GetBugs and Client.UpdateBugs call. Every call but Login carries the
	/// token that Login returned, in the DragnetAuth SOAP header (DragnetAuthValue).
	/// </summary>
	[DebuggerStepThrough]
	[DesignerCategory("code")]
	[WebServiceBinding(Name = "DragnetWebServiceSoap", Namespace = DragnetWebService.XmlNamespace)]
	[XmlInclude(typeof(MarshalByRefObject))]
	[XmlInclude(typeof(ItemPost))]
	public class DragnetWebService : SoapHttpClientProtocol
	{
		public const string XmlNamespace = "http://www.dorlaren.com/schemas/dragnet";

		public DragnetAuth DragnetAuthValue;

		public DragnetWebService()
		{
		}

		/// <summary>
		/// Logs in to the bug-tracking service. Returns the token to send in the DragnetAuth
		/// header, or null / an empty string when the login or password is wrong.
		/// </summary>
		[SoapDocumentMethod(XmlNamespace + "/Login", RequestNamespace = XmlNamespace, ResponseNamespace = XmlNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public string Login(string login, string password)
		{
			object[] results = this.Invoke("Login", new object[] { login, password });
			return (string)results[0];
		}

		/// <summary>
		/// The items that the logged-in user may work on (those assigned to the user), narrowed by
		/// the filter (null for all of them).
		/// </summary>
		[SoapHeader("DragnetAuthValue")]
		[SoapDocumentMethod(XmlNamespace + "/QueryMyItems", RequestNamespace = XmlNamespace, ResponseNamespace = XmlNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public MantisItemExpanded[] QueryMyItems(MantisItemQueryFilter filter)
		{
			object[] results = this.Invoke("QueryMyItems", new object[] { filter });
			return (MantisItemExpanded[])results[0];
		}

		/// <summary>
		/// The item statuses (ID, label, DbStatus) known to the service.
		/// </summary>
		[SoapHeader("DragnetAuthValue")]
		[SoapDocumentMethod(XmlNamespace + "/GetStatusList", RequestNamespace = XmlNamespace, ResponseNamespace = XmlNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public MantisStatus[] GetStatusList()
		{
			object[] results = this.Invoke("GetStatusList", new object[0]);
			return (MantisStatus[])results[0];
		}

		/// <summary>
		/// Updates the item with item.ID: attaches item.ChangeComment when it is set, and moves the
		/// item to item.StatusID when that is not 0.
		/// </summary>
		[SoapHeader("DragnetAuthValue")]
		[SoapDocumentMethod(XmlNamespace + "/UpdateItem", RequestNamespace = XmlNamespace, ResponseNamespace = XmlNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public void UpdateItem(MantisItem item)
		{
			this.Invoke("UpdateItem", new object[] { item });
		}
	}
}
