using System;
using System.Collections.Generic;

namespace ClassicService
{
	/// <summary>
	/// Maintains a list of version information.
	/// </summary>
	public class VSStoSOSVersions : List<IVSStoSOSVersion>, IDisposable
	{
		private bool _bDisposed=false;

		/// <summary>
		/// Release the managed and unmanaged resources when this gets garbage collected.
		/// </summary>
		~VSStoSOSVersions()
		{
			Dispose(false);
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
		/// Release managed and unmanaged resources in the list.
		/// </summary>
		/// <param name="bDisposing">should call release the managed or unmanaged resources.</param>
		protected virtual void Dispose(bool bDisposing)
		{
			if(!_bDisposed)
			{
				// Entries get DisposeFromList so the finalizer path passes false through to them.
				foreach(IVSStoSOSVersion vssVersion in this)
				{
					if(vssVersion!=null)
					{
						vssVersion.DisposeFromList(bDisposing);
					}
				}
				// Entries stay in the list after disposal; only Clear removes them.
				_bDisposed=true;
			}
		}

		/// <summary>
		/// Hides List.Clear with new, so entries are disposed only through a VSStoSOSVersions
		/// reference.
		/// </summary>
		public new void Clear()
		{
		   foreach(IVSStoSOSVersion vssVersion in this)
		   {
			   if(vssVersion!=null)
			   {
				   vssVersion.Dispose();
			   }
		   }
		   base.Clear();
		}
	}
}
