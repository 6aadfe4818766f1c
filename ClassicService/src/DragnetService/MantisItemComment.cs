/*
 * Defines the shared post fields (identifiers, HTML flag, subject, content) and a comment subtype
 * that adds the poster, the post time and attachment changes. Attachments come in existing, added
 * and deleted lists. Only the added list uses the full-detail type, which carries file contents.
 */
namespace ClassicService.DragnetService{
	using System;
	using System.Web.Services;
	using System.Web.Services.Protocols;
	using System.Xml.Serialization;

	/// <summary>
	/// Each XmlInclude registers a type that the serializer must recognise when an ItemPost-typed
	/// value holds it, written with xsi:type.
	/// </summary>
	[System.Xml.Serialization.XmlIncludeAttribute(typeof(MantisItemBase))]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof(MantisItemExpanded))]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof(MantisItemFullDetail))]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof(MantisItemComment))]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof(MantisItem))]
	public class ItemPost {
		
		public int ID;
		
		public int MsgID;

		public bool Html;

		public string Subject;
		
		public string Content;
		
		public ItemPost() {
		}
	}

	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.dorlaren.com/schemas/dragnet")]
	public class MantisItemComment : ItemPost {
		
		public int UID;
		
		public string UserLogin;
		
		public System.DateTime Posted;
		
		public MantisItemAttachment[] Attachments;
		
		public MantisItemAttachmentFullDetail[] AddedAttachments;
		
		public MantisItemAttachment[] DeletedAttachments;
		
		public VaultChangeSet VaultChangeSet;

		public MantisItemComment() {
		}
	}
}
