using System;

namespace ClassicService
{
	/// <summary>
	/// Wraps a VSSVersion object.
	/// </summary>
	public class VSS6Version : IVSStoSOSVersion
	{
		/// <summary>
		/// The VSS 6 Version object we are "wrapping".
		/// </summary>
		protected SourceSafe6TypeLib.IVSSVersion _vssVersion=null;

		private bool _bDisposed=false;

		/// <summary>
		/// Cache for VersionSpec; empty means not yet fetched or set.
		/// </summary>
		private string _strVersionSpec=string.Empty;

		/// <summary>
		/// Construct a VSS6Version wrapper around the respective VSS object.
		/// </summary>
		/// <param name="vss">the VSSVersion object.</param>
		public VSS6Version(SourceSafe6TypeLib.IVSSVersion vss)
		{
			if(vss==null)
			{
				throw new System.ArgumentException("The VSSVersion argument cannot be null.");
			}
			_vssVersion = vss;
		}

		/// <summary>
		/// Release the managed and unmanaged resources when this gets garbage collected.
		/// </summary>
		~VSS6Version()
		{
			Dispose(false);
		}

		/// <summary>
		/// The action.
		/// </summary>
		public string Action
		{
			get
			{
				string strRet=string.Empty;
				if(!_bDisposed)
				{
					strRet=_vssVersion.Action;
				}
				return strRet;
			}
		}

		/// <summary>
		/// The vss comment for the version.
		/// </summary>
		public string Comment
		{
			get
			{
				string strRet=string.Empty;
				if(!_bDisposed)
				{
					strRet=_vssVersion.Comment;
				}
				return strRet;
			}
		}

		/// <summary>
		/// The date of the action on the version.
		/// </summary>
		public DateTime Date
		{
			get
			{
				DateTime dtRet=DateTime.MinValue;
				if(!_bDisposed)
				{
					dtRet=_vssVersion.Date;
				}
				return dtRet;
			}
		}

		/// <summary>
		/// The label.
		/// </summary>
		public string Label
		{
			get
			{
				string strRet=string.Empty;
				if(!_bDisposed)
				{
					strRet=_vssVersion.Label;
				}
				return strRet;
			}
		}

		/// <summary>
		/// The comment for the label - if any.
		/// </summary>
		public string LabelComment
		{
			get
			{
				string strRet=string.Empty;
				if(!_bDisposed)
				{
					strRet=_vssVersion.LabelComment;
				}
				return strRet;
			}
		}

		/// <summary>
		/// Username responsible for the action.
		/// </summary>
		public string Username
		{
			get
			{
				string strRet=string.Empty;
				if(!_bDisposed)
				{
					strRet=_vssVersion.Username;
				}
				return strRet;
			}
		}

		/// <summary>
		/// The version number.
		/// </summary>
		public int VersionNumber
		{
			get
			{
				int iRet=0;
				if(!_bDisposed)
				{
					iRet=_vssVersion.VersionNumber;
				}
				return iRet;
			}
		}

		/// <summary>
		/// The VSS version spec, as a string (ie. $/SourceSafe/ASP .Net/test.aspx;1).  Notice the version.
		/// </summary>
		public string VersionSpec
		{
			get
			{
				string strRet=string.Empty;
				if(!_bDisposed)
				{
					// Fetched once on first read; if VSSItem is null the cache stays empty and the
					// next read tries again.
					if(_strVersionSpec.Length==0)
					{
						SourceSafe6TypeLib.IVSSItem vssItem=null;
						try
						{
							vssItem = _vssVersion.VSSItem;
							if(vssItem!=null)
							{
								_strVersionSpec=vssItem.Spec;
							}
						}
						finally
						{
							if(vssItem!=null)
							{
								// The item is only needed for its Spec string, so it is released
								// even if reading Spec throws.
								Client.FinalReleaseComObject(vssItem);
							}
						}
					}
					strRet=_strVersionSpec;
				}
				return strRet;
			}
			set
			{
				if(!_bDisposed)
				{
					// Only fills an empty cache: once a spec is read or set, later assignments are
					// ignored, as are any after disposal.
					if(_strVersionSpec.Length==0)
					{
						_strVersionSpec=value;
					}
				}
			}
		}

		/// <summary>
		/// Gets the VSS item of this version, wrapped.
		/// </summary>
		/// <returns>the wrapped item, or null if there is none.</returns>
		public IVSStoSOSItem GetVSSItem()
		{
			// Stays null when disposed or when the version has no item.
			IVSStoSOSItem retVal=null;
			if(!_bDisposed)
			{
				SourceSafe6TypeLib.IVSSItem vssItem=null;
				 
				try
				{
					vssItem = _vssVersion.VSSItem;
					if(vssItem!=null)
					{
						// On success vssItem is not released here; it is handed to the returned
						// wrapper.
						retVal = new VSS6Item(vssItem);
					}
				}
				catch(Exception ex)
				{
					// Covers a throw from VSS6Item after the item was obtained, so it is not left
					// unreleased before rethrowing.
					if(vssItem!=null)
					{
						Client.FinalReleaseComObject(vssItem);
					}
					SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSVersion::VSSItem.  {0}",ex.Message);
					// Bare throw keeps the original stack trace.
					throw;
				}

			}
			return retVal;
		}

		/// <summary>
		/// Release managed and unmanaged resources.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Release managed and unmanaged resources here (VSSVersion, Client.FinalReleaseComObject)
		/// </summary>
		/// <param name="bDisposing">whether to release managed and unmanaged resources or just the unmanaged resources.</param>
		protected virtual void Dispose(bool bDisposing)
		{
			if(!_bDisposed)
			{
				// Released on both Dispose and finalizer paths; a cached VersionSpec is kept but
				// no longer returned.
				Client.FinalReleaseComObject(_vssVersion);
				_vssVersion = null;
				_bDisposed=true;
			}
		}

		/// <summary>
		/// Call dispose from VSStoSOSVersions.
		/// </summary>
		/// <param name="bDisposing">whether to release managed and unmanaged resources or just the unmanaged resources.</param>
		public void DisposeFromList(bool bDisposing)
		{
			Dispose(bDisposing);
		}
	}
}
