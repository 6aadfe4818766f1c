using System;
using SourceSafe2005TypeLib;

namespace ClassicService
{
    /// <summary>
    /// Encapsulates a IVSSVersion
    /// </summary>
    public class VSS2005Version : IVSStoSOSVersion , IDisposable
    {
	    #region Instance Data
        /// <summary>
        /// Wrapped COM object. It becomes null on disposal, so every member checks _bDisposed
        /// before touching it.
        /// </summary>
        protected IVSSVersion _vssVersion;
        private bool _bDisposed;
	    #endregion
	
	    #region Methods

	    /// <summary>
        /// Constructor
	    /// </summary>
        /// <param name="vss">The IVSSVersion object</param>
        public VSS2005Version(IVSSVersion vss)
	    {
            // The item passed in cannot be null
            if (vss == null)
            {
                // Null is rejected here, so until disposal every member can use _vssVersion
                // without a null check.
                throw new System.ArgumentException("The VSSVersion argument cannot be null.");
            }

            this._vssVersion = vss;
	    }

        
        #region IDisposable implementation 
        /// <summary>
        /// Destructor
        /// </summary>
        ~VSS2005Version()
        {
            // Object is being cleaned up by the Garbage Collector, so
            // we should not call Dispose.  Instead, call our main cleanup
            // function (FxCop wants us to change the second param below to false)
            Dispose(false);
        }
        #endregion
        #endregion
		
	    #region Properties

        /// <summary>
        /// The IVSSVersion's action
        /// </summary>
        public string Action
        {
            get 
            { 
                // After disposal each property returns a default instead of calling COM: empty
                // strings, DateTime.MinValue for Date and 0 for VersionNumber.
                string strAction = string.Empty;
                if (!this._bDisposed)
                {
                    strAction = this._vssVersion.Action;
                }
                return strAction;
            }
        }

        /// <summary>
        /// The IVSSVersion's comment
        /// </summary>
        public string Comment
        {
            get 
            {
                string strComment = string.Empty;
                if (!this._bDisposed)
                {
                    strComment = this._vssVersion.Comment;
                }
                return strComment;
            }
        }

        /// <summary>
        /// Version Date
        /// </summary>
        public DateTime Date
        {
            get 
            {
                DateTime dtDate = DateTime.MinValue;
                if (!this._bDisposed)
                {
                    dtDate = this._vssVersion.Date;
                }
                return dtDate;
            }
        }

        /// <summary>
        /// Version label
        /// </summary>
        public string Label
        {
            get 
            {
                string strLabel = string.Empty;
                if (!this._bDisposed)
                {
                    strLabel = this._vssVersion.Label;
                }
                return strLabel;
            }
        }

        /// <summary>
        /// Version label comment
        /// </summary>
        public string LabelComment
        {
            get 
            {
                string strLabelComment = string.Empty;
                if (!this._bDisposed)
                {
                    strLabelComment = this._vssVersion.LabelComment;
                }
                return strLabelComment;
            }
        }

        /// <summary>
        /// User responsible for this version
        /// </summary>
        public string Username
        {
            get 
            {
                string strUserName = String.Empty;

                if (!this._bDisposed)
                {
                    strUserName = this._vssVersion.Username;
                }

                return strUserName;
            }
        }

        /// <summary>
        /// VSS' version number
        /// </summary>
        public int VersionNumber
        {
            get 
            {
                int nVersionNumber = 0;
                if (!this._bDisposed)
                {
                    nVersionNumber = this._vssVersion.VersionNumber;
                }
                return nVersionNumber;
            }
        }

        /// <summary>
        /// Cached spec. Empty means it has not been resolved yet. Once it is non-empty, neither the
        /// getter nor the setter changes it.
        /// </summary>
        private string _strVersionSpec = string.Empty;
        /// <summary>
        /// VSS' Version Spec
        /// </summary>
        public string VersionSpec
        {
            get 
            {
                string strVersionSpec = string.Empty;
                if (!this._bDisposed)
                {
                    // If item.Spec comes back empty, the cache stays empty and the COM item is
                    // queried again on the next read.
                    if (this._strVersionSpec.Length == 0)
                    {
                        IVSSItem item = null;
                        try
                        {
                            // A fresh item reference is obtained on every lookup and released in
                            // the finally block, so a throwing Spec call still releases it.
                            item = this._vssVersion.VSSItem;
                            if (item != null)
                            {
                                _strVersionSpec = item.Spec;
                            }
                        }
                        finally
                        {
                            if (item != null)
                            {
                                Client.FinalReleaseComObject(item);
                            }
                        }
                    }
                   strVersionSpec = this._strVersionSpec;
                }
                return strVersionSpec;
            }
            // The setter only fills an empty cache. The first value stored, whether set here or
            // read from COM, wins.
            set 
            {
                if (!this._bDisposed)
                {
                    if (this._strVersionSpec.Length == 0)
                    {
                        this._strVersionSpec = value;
                    }
                }
            }
        }

        #endregion

        #region Class Method

        /// <summary>
        /// Retrieves the VSSItem that caused this version
        /// </summary>
        /// <returns>The VSSItem that was a part of this version</returns>
        public IVSStoSOSItem GetVSSItem()
        {
            IVSStoSOSItem item = null;
            if (!this._bDisposed)
            {
                // On success, ownership of this COM reference passes to the VSS2005Item. It is
                // released here only when an exception occurs.
                IVSSItem itemIVSS = null;
                try
                {
                    itemIVSS = this._vssVersion.VSSItem;
                    if (itemIVSS != null)
                    {
                        item = new VSS2005Item(itemIVSS);
                    }
                }
                catch (Exception ex)
                {
                    // Release the COM object, and re-throw the error
                    if (itemIVSS != null)
                    {
                        Client.FinalReleaseComObject(itemIVSS);
                    }
                    // The bare throw below keeps the original stack trace. The method returns null
                    // when the object is disposed or the version has no item.
                    SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSVersion::VSSItem.  {0}", ex.Message);
                    throw;
                }
            }
            return item;
        }
        #endregion


        #region IDisposable implementation
        /// <summary>
        /// Overridden - handles releasing COM object and preventing finalization
        /// </summary>
        public void Dispose()
        {
            // Call to cleanup
            this.Dispose(true);

            // Suppress Finalization since objects have been cleaned up
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cean up the COM object
        /// </summary>
        /// <param name="bDisposing">True if called directly by code, False if called
        /// by the Garbage Collector</param>
        protected virtual void Dispose(bool bDisposing)
        {
            // Don't dispose more than once
            if (!this._bDisposed)
            {
                // This runs for both values of bDisposing, so the finalizer path also releases the
                // COM object.
                Client.FinalReleaseComObject(this._vssVersion);
                // Clearing the field and setting the flag make a second Dispose call a no-op.
                this._vssVersion = null;

                // Set flag so these objects are not disposed more than once
                this._bDisposed = true;

            }
        }

        /// <summary>
        /// Used when Disposing this object from a list of objects
        /// </summary>
        /// <param name="bDisposing">True if called directly by code, False if called
        /// by the Garbage Collector</param>
        public void DisposeFromList(bool bDisposing)
        {
            // Lets the owning list pass its bDisposing value through unchanged.
            this.Dispose(bDisposing);
        }

        #endregion

    }
}
