using System;
using System.Collections.Generic;

namespace ClassicService
{
    /// <summary>
    /// The list owns its items: Dispose and Clear both dispose every item it holds.
    /// </summary>
    public class VSStoSOSItems : List<IVSStoSOSItem>,IDisposable
    {
        private bool _bDisposed;

        #region Disposability

        /// <summary>
        /// Finalizer
        /// </summary>
        ~VSStoSOSItems()
        {
            // Object is being cleaned up by the Garbage Collector, so
            // we should not call Dispose.  Instead, call our main cleanup
            // function (FxCop wants us to change the second param below to false)
            this.Dispose(false);
        }

        /// <summary>
        /// Handles disposing the items and preventing finalization
        /// </summary>
        public void Dispose()
        {
            // Call to cleanup
            this.Dispose(true);


            // Suppress Finalization since objects have been cleaned up
            GC.SuppressFinalize(this);

        }

        /// <summary>
        /// Disposes each item in the list
        /// </summary>
        /// <param name="bDisposing">True if called directly by code, False if called
        /// by the Garbage Collector</param>
        protected virtual void Dispose(bool bDisposing)
        {
            // Don't dispose more than once
            if (!this._bDisposed)
            {
                // Dispose of each item
                foreach (IVSStoSOSItem item in this)
                {
                    // Null entries are skipped.
                    if (item != null)
                    {
                        // Items remain in the list after being disposed. The finalizer path
                        // disposes them too.
                        item.DisposeFromList(bDisposing);
                    }
                }
                // Set flag so these objects are not disposed more than once
                this._bDisposed = true;

            }

        }

        /// <summary>
        /// Overloaded version of Clear, which disposes each item in the list before
        /// clearing.
        /// </summary>
        public new void Clear()
        {
            // Clear hides List.Clear with new, so calling it through a List<IVSStoSOSItem>
            // reference skips disposal. It does not set _bDisposed, so the list can still be used
            // afterwards.
            foreach (IVSStoSOSItem item in this)
            {
                if (item != null)
                {
                    item.Dispose();
                }
            }

            // Items are removed only after all of them have been disposed.
            base.Clear();
        }

        #endregion


    }
}
