using System;
using System.Collections;

namespace ClassicService
{
    /// <summary>
    /// Interface defines how this object is used.
    /// </summary>
    public interface IVSStoSOSUsers: System.IDisposable, System.Collections.ICollection
    {
        void Add(IVSStoSOSUser u);

    }

    /// <summary>
    /// Abstract for Visual Source Safe Users SOS users.
    /// </summary>
    public class VSStoSOSUsers : System.Collections.CollectionBase, IVSStoSOSUsers
	{
        public void Add(IVSStoSOSUser u)
        {
            InnerList.Add(u);
        }

        /// <summary>
        /// Call to use this object for IDisposable
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the COM objects held for each user, then empties the list; the flag makes later
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (!this._bDisposed)
            {
                foreach (IVSStoSOSUser u in InnerList)
                {
                    // FinalReleaseComObject frees the underlying COM object even if other wrappers
                    // still point at it, so users must not be touched after disposal.
                    Client.FinalReleaseComObject(u);
                }
                Clear();
                _bDisposed=true;
            }

        }

        private bool _bDisposed;
    }
}
