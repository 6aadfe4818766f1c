/*
 * Wraps a SourceSafe COM IVSSItem so the service can add, branch, list, walk up to and read the
 * versions of items through IVSStoSOSItem. Each operation first checks _bDisposed, then calls the
 * matching COM member on _vssItem, and wraps each IVSSItem it gets back in a new VSS6FinEnumItem.
 * COM collections are released in finally blocks once their members are wrapped. On failure a
 * half-built result is released or cleared, the error is logged through SOSLogger, and the
 * exception is rethrown. GetVersions filters the history by date, drops repeated entries and
 * passes its enumerator to the VSS6FinEnumDatabase it is given.
 */
using System;
using System.Collections;

using SourceSafe6TypeLib;

namespace ClassicService
{
	/// <summary>
	/// Summary description for VSS6FinEnumItem.
	/// </summary>
	public class VSS6FinEnumItem : VSS6Item
	{
		#region Constructors

		///<param name="vss">	The IVSSItem to retrieve enumerated data from</param>
		public VSS6FinEnumItem(IVSSItem vss) : base(vss)
		{
		}

		#endregion

		#region VSS6Item Overrides

		/// <summary>
		/// Returns null without touching COM when disposed or when IVSSItem::Add yields no item.
		/// </summary>
		public override IVSStoSOSItem Add(string Local, string Comment, VSStoSOSFlags iFlags, VssToSOSEncoding iEncoding)
		{
			IVSStoSOSItem vssReturn = null;

			if (!_bDisposed)
			{
				IVSSItem vssItem		= null;

				try
				{
					// Folds the encoding into iFlags: autodetect adds VSSFLAG_BINTEST, binary adds
					// VSSFLAG_BINBINARY, and every other value adds VSSFLAG_BINTEXT.
					switch (iEncoding)
					{
					case (VssToSOSEncoding.VSSENCODING_AUTODETECT):		iFlags |= (VSStoSOSFlags.VSSFLAG_BINTEST);	break;
					case (VssToSOSEncoding.VSSENCODING_BINARY):				iFlags |= (VSStoSOSFlags.VSSFLAG_BINBINARY);	break;
					default:																					iFlags |= (VSStoSOSFlags.VSSFLAG_BINTEXT);	break;
					}

					vssItem = _vssItem.Add(Local, Comment, (int)iFlags);

					if (vssItem != null)
					{
						vssReturn = new VSS6FinEnumItem(vssItem);
					}
				}
				catch(Exception ex)
				{
					// vssItem is non-null here only if the COM call succeeded and wrapping it
					// failed, so the raw item is released before rethrowing.
					if (vssItem != null)
					{
						Client.FinalReleaseComObject(vssItem);
					}

					SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::Add().  {0}", ex.Message);

					throw;
				}
			}

			return vssReturn;
		}

		/// <summary>
		/// Follows the same pattern as Add: it returns null when disposed or when COM returns
		/// nothing.
		/// </summary>
		public override IVSStoSOSItem Branch(string Comment, VSStoSOSFlags iFlags)
		{
			IVSStoSOSItem vssReturn = null;

			if (!_bDisposed)
			{
				IVSSItem vssItem		= null;

				try
				{
					vssItem = _vssItem.Branch(Comment, (int)iFlags);

					if (vssItem != null)
					{
						vssReturn = new VSS6FinEnumItem(vssItem);
					}
				}
				catch(Exception ex)
				{
					if (vssItem != null)
					{
						Client.FinalReleaseComObject(vssItem);
					}

					SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::Branch().  {0}", ex.Message);

					throw;
				}
			}

			return vssReturn;
		}

		/// <summary>
		/// Always returns a collection, which is empty when disposed or when there are no children.
		/// Each child keeps its COM reference inside its wrapper, while the collection object
		/// itself is released in finally.
		/// </summary>
		public override VSStoSOSItems GetItems(bool IncludeDeleted)
		{
			VSStoSOSItems vssReturn = new VSStoSOSItems();

			if (!_bDisposed)
			{
				IVSSItems vssItems		= null;

				try
				{
					vssItems = _vssItem.get_Items(IncludeDeleted);

					if ((vssItems != null) && (vssItems.Count > 0))
					{
						foreach (IVSSItem vssItem in vssItems)
						{
							vssReturn.Add(new VSS6FinEnumItem(vssItem));
						}
					}
				}
				catch(Exception ex)
				{
					// Discards the wrappers built before the failure, so the caller never sees a
					// partial list.
					vssReturn.Clear();

					SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::get_Items().  {0}", ex.Message);

					throw;
				}
				finally
				{
					if (vssItems != null)
					{
						Client.FinalReleaseComObject(vssItems);
					}
				}
			}

			return vssReturn;
		}

		public override VSStoSOSItems GetItems(bool IncludeDeleted, VSStoSOSItemType vssType)
		{
			VSStoSOSItems vssReturn = new VSStoSOSItems();

			if (!_bDisposed)
			{
				IVSSItems vssItems		= null;

				try
				{
					vssItems = _vssItem.get_Items(IncludeDeleted);

					if ((vssItems != null) && (vssItems.Count > 0))
					{
						// Any type other than VSSITEM_FILE is matched against VSS projects.
						// VSSITEM_INDETERMINATE bypasses the test below and keeps every child.
						int iVSSType = (vssType == VSStoSOSItemType.VSSITEM_FILE) ? (int)VSSItemType.VSSITEM_FILE : (int)VSSItemType.VSSITEM_PROJECT;

						foreach (IVSSItem vssItem in vssItems)
						{
							if ((vssItem.Type == iVSSType) || (vssType == VSStoSOSItemType.VSSITEM_INDETERMINATE))
							{
								vssReturn.Add(new VSS6FinEnumItem(vssItem));
							}
							else
							{
								// Children that fail the type test are released at once, because
								// nothing else holds them.
								Client.FinalReleaseComObject(vssItem);
							}
						}
					}
				}
				catch(Exception ex)
				{
					vssReturn.Clear();

					SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::get_Items() or one of the Item's members.  {0}", ex.Message);

					throw;
				}
				finally
				{
					if (vssItems != null)
					{
						Client.FinalReleaseComObject(vssItems);
					}
				}
			}

			return vssReturn;
		}

		/// <summary>
		/// Uses the same rules as GetItems: an empty result when disposed and a cleared result on
		/// failure.
		/// </summary>
		public override VSStoSOSItems GetLinks()
		{
			VSStoSOSItems vssReturn = new VSStoSOSItems();

			if (!_bDisposed)
			{
				IVSSItems vssItems		= null;

				try
				{
					vssItems = _vssItem.Links;

					if ((vssItems != null) && (vssItems.Count > 0))
					{
						foreach (IVSSItem vssItem in vssItems)
						{
							vssReturn.Add(new VSS6FinEnumItem(vssItem));
						}
					}
				}
				catch(Exception ex)
				{
					vssReturn.Clear();

					SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::Links or one of it's items.  {0}", ex.Message);

					throw;
				}
				finally
				{
					if (vssItems != null)
					{
						Client.FinalReleaseComObject(vssItems);
					}
				}
			}

			return vssReturn;
		}

		/// <summary>
		/// Returns null when disposed or when COM reports no parent.
		/// </summary>
		public override IVSStoSOSItem GetParent()
		{
			IVSStoSOSItem vssReturn = null;

			if (!_bDisposed)
			{
				IVSSItem vssItem		= null;

				try
				{
					vssItem = _vssItem.Parent;

					if (vssItem != null)
					{
						vssReturn = new VSS6FinEnumItem(vssItem);
					}
				}
				catch(Exception ex)
				{
					if (vssItem != null)
					{
						Client.FinalReleaseComObject(vssItem);
					}

					SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::Parent.  {0}", ex.Message);

					throw;
				}
			}

			return vssReturn;
		}

		/// <summary>
		/// Version is passed unchanged to IVSSItem::get_Version. The result is a new wrapper, or
		/// null when disposed or when nothing is returned.
		/// </summary>
		public override IVSStoSOSItem GetVSSItemByVersion(object Version)
		{
			IVSStoSOSItem vssReturn = null;

			if (!_bDisposed)
			{
				IVSSItem vssItem		= null;

				try
				{
					vssItem = _vssItem.get_Version(Version);

					if (vssItem != null)
					{
						vssReturn = new VSS6FinEnumItem(vssItem);
					}
				}
				catch(Exception ex)
				{
					if (vssItem != null)
					{
						Client.FinalReleaseComObject(vssItem);
					}

					SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::get_Version().  {0}", ex.Message);

					throw;
				}
			}

			return vssReturn;
		}
		public override void GetVSSVersionInfo(out DateTime dtDate, out int nVersionNumber)
		{
			base.GetVSSVersionInfo(out dtDate, out nVersionNumber);
		}

		/// <summary>
		/// Returns a VSS6Version for each distinct entry whose date lies between dtFrom and dtTo. A
		/// bound set to DateTime.MinValue is switched off.
		/// </summary>
		public override VSStoSOSVersions GetVersions(  IVSStoSOSDatabase vssDB,           int        nSessionID,
																				   VSStoSOSFlags iFlags,           DateTime   dtFrom,
                                                                                   DateTime dtTo,         string     strUsername,
                                                                               string     strFilterLabel)
		{
			VSStoSOSVersions vssReturn = new VSStoSOSVersions();

			if (!_bDisposed)
			{
				IVSSVersions vssVersions	= null;

				try
				{
					vssVersions = _vssItem.get_Versions((int)iFlags);

					if (vssVersions != null)
					{
						IEnumerator vssEnum = vssVersions.GetEnumerator();

						// vssVersions is released and nulled first, so the finally block does not
						// release it twice. The exception then goes through the outer catch, which
						// logs it.
						if (vssEnum == null)
						{
							Client.FinalReleaseComObject(vssVersions);
							vssVersions = null;

							vssReturn.Clear();

							throw new ArgumentException("The getVersions() enumerator within GetVersions() cannot be null.");
						}

						// iLastVersion and strLastItem hold the last accepted entry for duplicate
						// detection. iCount counts consecutive duplicates since that entry.
						int iLastVersion	= 0;
						string strLastItem	= null;
						int iCount			= 0;

						while(vssEnum.MoveNext())
						{
							IVSSVersion vssVersion = (IVSSVersion)vssEnum.Current;

							if (vssVersion != null)
							{
								DateTime dtVersion = vssVersion.Date;
								// Rebuilding the date drops the sub-second part, so 12:30:45.678
								// becomes 12:30:45 and the range checks compare whole seconds.
								DateTime dtDate = new DateTime(dtVersion.Year, dtVersion.Month, dtVersion.Day, dtVersion.Hour, dtVersion.Minute, dtVersion.Second);

								IVSSItem vssItem	= null;

								string strSpec = string.Empty;

								try
								{
									vssItem	= vssVersion.VSSItem;
									strSpec = vssItem.Spec;
								}
								catch(Exception ex)
								{
									Client.FinalReleaseComObject(vssVersion);
									vssVersion = null;

									SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::VSSItem.  {0}", ex.Message);

									// Just get out of this version & continue; there's a bug in VSS that cause a botched CP from an item
									// to have always existed to create a *new* VVC with a new date?? - and get here...don't move this.
									continue;
								}
								finally
								{
									if (vssItem != null)
									{
										Client.FinalReleaseComObject(vssItem);
									}
									// Only the spec string is kept; the item behind the version is
									// released once it has been read.
									vssItem = null;
								}

								int iVersion = vssVersion.VersionNumber;

								// An entry is a duplicate when its version number and its spec,
								// compared case-insensitively, both equal the previous entry's.
								if ((iLastVersion == iVersion) && (String.Compare(strLastItem, strSpec, true) == 0))
								{
									// Dup entry...skip
									++iCount;
									Client.FinalReleaseComObject(vssVersion);
									vssVersion = null;

									// The 41st consecutive duplicate ends the whole walk, because
									// iCount reaches 41. Runs of 40 or fewer duplicates are only
									// skipped.
									if (iCount > 40)
									{
										break;
									}
									else
									{
										continue;
									}
								}

								// Duplicate state is updated before the date checks, so an entry
								// later dropped by dtTo still counts as the last one seen.
								iLastVersion	= iVersion;
								strLastItem	  = strSpec;

								iCount = 0;

								// The first entry older than dtFrom stops the loop instead of
								// being skipped, so nothing the enumerator yields after it is
								// examined.
								if ((dtFrom != DateTime.MinValue) && (dtDate < dtFrom))
								{
									Client.FinalReleaseComObject(vssVersion);
									vssVersion = null;

									break;
								}

								// Entries newer than dtTo are skipped, but the walk goes on.
								if ((dtTo != DateTime.MinValue) && (dtDate > dtTo))
								{
									Client.FinalReleaseComObject(vssVersion);
									vssVersion = null;
								}
								else
								{
									// The wrapper takes over vssVersion and stores the spec read
									// above, because the item the spec came from has already been
									// released.
									VSS6Version newVersion = new VSS6Version(vssVersion);
									newVersion.VersionSpec = strSpec;

									vssReturn.Add(newVersion);
								}
							}
						}
						// id bug 156: crash in SOS Service under stress
						((VSS6FinEnumDatabase)vssDB).RegEnumerator(_vssItem.Spec, vssEnum);
					}
				}
				catch(Exception ex)
				{
					vssReturn.Clear();

					SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::get_Versions() or one of it's items.  {0}", ex.Message);

					throw;
				}
				finally
				{
					// Only the collection is released here. When the loop completes, the
					// enumerator is passed to the database's RegEnumerator.
					if (vssVersions != null)
					{
						Client.FinalReleaseComObject(vssVersions);
					}
				}
			}

			return vssReturn;
		}

		/// <summary>
		/// Creates a child project under this item and wraps it, using the same null and release
		/// rules as Add.
		/// </summary>
		public override IVSStoSOSItem NewSubproject(string Name, string Comment)
		{
			IVSStoSOSItem vssReturn = null;

			if (!_bDisposed)
			{
				IVSSItem vssItem		= null;

				try
				{
					vssItem = _vssItem.NewSubproject(Name, Comment);

					if (vssItem != null)
					{
						vssReturn = new VSS6FinEnumItem(vssItem);
					}
				}
				catch(Exception ex)
				{
					if (vssItem != null)
					{
						Client.FinalReleaseComObject(vssItem);
					}

					SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::NewSubproject().  {0}", ex.Message);

					throw;
				}
			}

			return vssReturn;
		}

		#endregion

		#region Disposable Members

		/// <summary>
		/// The guard lets Dispose be called repeatedly while the base cleanup runs once. After it,
		/// the other methods return null or empty results.
		/// </summary>
		protected override void Dispose(bool bDisposing)
		{
			if (!_bDisposed)
			{
				base.Dispose(bDisposing);

				_bDisposed = true;
			}
		}

		#endregion
	}
}
