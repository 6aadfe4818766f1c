using System;
using System.Collections.Generic;

namespace ClassicService
{
	/// <summary>
	/// Maintains a list of checkout information.
	/// </summary>
	public class VSStoSOSCheckouts : List<IVSStoSOSCheckout>, IDisposable
	{
		private bool _bDisposed=false;

		/// <summary>
		/// Release the managed and unmanaged resources when this gets garbage collected.
		/// </summary>
		~VSStoSOSCheckouts()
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
		/// <param name="bDisposing">whether to release managed and unamanged resources or just the unmanaged resources.</param>
		protected virtual void Dispose(bool bDisposing)
		{
			if(!_bDisposed)
			{
				foreach(IVSStoSOSCheckout vsCheckout in this)
				{
					if(vsCheckout!=null)
					{
						vsCheckout.DisposeFromList(bDisposing);
					}
				}
				_bDisposed=true;
			}
		}

		/// <summary>
		/// Hides rather than overrides List.Clear, so entries are disposed only when Clear is
		/// called through this type; a List reference runs the base version.
		/// </summary>
		public new void Clear()
		{
         	foreach (IVSStoSOSCheckout vsCheckout in this)
         	{
	            if (vsCheckout != null)
            	{
               		vsCheckout.Dispose();
            	}
         	}
         	// Entries are disposed before removal, since afterwards the list holds no reference to
         	// reach them.
         	base.Clear();
    	}
	}
}
