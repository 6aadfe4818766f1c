using System;

namespace ClassicService
{
	/// <summary>
	/// Wraps a VSSCheckout object.
	/// </summary>
	public class VSS2005Checkout : IVSStoSOSCheckout
	{
		/// <summary>
		/// The 2005 VSS Checkout object we are "wrapping".
		/// </summary>
		protected SourceSafe2005TypeLib.IVSSCheckout _vssCheckout=null;

		private bool _bDisposed=false;

		/// <summary>
		/// Construct a VSS2005Checkout wrapper around the respective VSS object.
		/// </summary>
		/// <param name="vss">the VSSCheckout object.</param>
		public VSS2005Checkout(SourceSafe2005TypeLib.IVSSCheckout vss)
		{
			// A null object is refused up front, so the getters below rely on _vssCheckout being
			// set until disposal.
			if(vss==null)
			{
				throw new System.ArgumentException("The VSSCheckout argument cannot be null.");
			}
			_vssCheckout = vss;
		}

		/// <summary>
		/// Release the managed and unmanaged resources when this gets garbage collected.
		/// </summary>
		~VSS2005Checkout()
		{
			Dispose(false);
		}

		/// <summary>
		/// The vss comment for the checkout.
		/// </summary>
		public string Comment
		{
			get
			{
				string strRet=string.Empty;
				// Once disposed, reads yield defaults: empty strings, DateTime.MinValue for Date,
				// 0 for VersionNumber.
				if(!_bDisposed)
				{
					strRet=_vssCheckout.Comment;
				}
				return strRet;
			}
		}

		/// <summary>
		/// The date of the checkout.
		/// </summary>
		public DateTime Date
		{
			get
			{
				// DateTime.MinValue here stands for a disposed wrapper, not a real checkout date.
				DateTime dtRet=DateTime.MinValue;
				if(!_bDisposed)
				{
					dtRet=_vssCheckout.Date;
				}
				return dtRet;
			}
		}

		/// <summary>
		/// The local spec of the checkout.
		/// </summary>
		public string LocalSpec
		{
			get
			{
				string strRet=string.Empty;
				if(!_bDisposed)
				{
					strRet=_vssCheckout.LocalSpec;
				}
				return strRet;
			}
		}

		/// <summary>
		/// The machine ON WHICH a checkout has taken place.
		/// </summary>
		public string Machine
		{
			get
			{
				string strRet=string.Empty;
				if(!_bDisposed)
				{
					strRet=_vssCheckout.Machine;
				}
				return strRet;
			}
		}

		/// <summary>
		/// The VSS Project (ie $/SourceSafe/ASP .Net) that hosts the files that have been checked-out.
		/// </summary>
		public string Project
		{
			get
			{
				string strRet=string.Empty;
				if(!_bDisposed)
				{
					strRet=_vssCheckout.Project;
				}
				return strRet;
			}
		}

		/// <summary>
		/// The Username responsible for the checkout.
		/// </summary>
		public string Username
		{
			get
			{
				string strRet=string.Empty;
				if(!_bDisposed)
				{
					strRet=_vssCheckout.Username;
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
					iRet=_vssCheckout.VersionNumber;
				}
				return iRet;
			}
		}


		/// <summary>
		/// Release managed and unmanaged resources.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			// The finalizer is cancelled because the release above already happened.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Release managed and unmanaged resources here (VSSCheckout, Client.FinalReleaseComObject)
		/// </summary>
		/// <param name="bDisposing">indicates whether or not to release managed and unamanged resources, or just unmanaged resources.</param>
		protected virtual void Dispose(bool bDisposing)
		{
			if(!_bDisposed)
			{
				// The COM reference is freed whether called from Dispose or the finalizer.
				Client.FinalReleaseComObject(_vssCheckout);
				_vssCheckout = null;
				// The flag makes repeat calls no-ops, so the release happens at most once.
				_bDisposed=true;
			}
		}

		/// <summary>
		/// Call dispose from VSStoSOSCheckouts.
		/// </summary>
		/// <param name="bDisposing">indicates whether or not to release managed and unamanged resources, or just unmanaged resources.</param>
		public void DisposeFromList(bool bDisposing)
		{
			// Called by the owning list without suppressing finalization; the later finalizer sees
			// the flag and returns.
			Dispose(bDisposing);
		}
	}
}
