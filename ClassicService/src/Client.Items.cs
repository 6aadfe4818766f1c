/*
 * Serves requests that change or place whole items: delete, purge, recover, rename, move and
 * deploy. It also holds helpers that the history handlers use too. GetItemSpec turns the Project
 * and File headers into one spec. Rights for a change are checked on the project that holds the
 * item: the Project header for a file, or the parent project for a project. Each handler opens VSS
 * items from _database and disposes them in finally blocks. Most handlers reply through
 * SendItemSuccess; Deploy sends its own header-only message after writing files into folders found
 * through Server.WebProjects.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace ClassicService
{
	public partial class Client
	{
		/// <summary>
		/// Reads Project and the optional File of a request and returns the spec of the item they
		/// name: the file when File is given, else the project (without a trailing '/').
		/// </summary>
		private string GetItemSpec(ProtocolMessage messageIn, out string strProject, out string strFileName)
		{
			strProject		= messageIn.GetHeaderValue("Project");
			strFileName		= messageIn.GetHeaderValue("File");
			if(strProject == null) throw new ServerException(ProtocolMessage.MISSING_HEADER);
			if(String.IsNullOrEmpty(strFileName))
			{
				// An empty File is normalized to null, which callers use to tell a project request
				// from a file request.
				strFileName	= null;
				string	spec	= strProject.TrimEnd('/');
				// "$/" trims to "$" and is restored to "$/", while "$/A/" gives "$/A".
				return (spec == "$") ? "$/" : spec;
			}
			return ProjectPathCombine(strProject, strFileName);
		}

		/// <summary>
		/// The project holding spec ("$/A/b.txt" → "$/A/", "$/A" → "$/").
		/// </summary>
		private static string GetParentSpec(string spec)
		{
			int		index	= spec.TrimEnd('/').LastIndexOf('/');
			// An index below 1 covers "$", "$/" and a name with no '/' at all, and all of them map
			// to the root "$/".
			return (index < 1) ? "$/" : spec.Substring(0, index + 1);
		}

		private static bool IsRootSpec(string spec)
		{
			// "$", "$/" and "$//" all count as the root.
			return spec.TrimEnd('/') == "$";
		}

		/// <summary>421 when project rights are on and the user lacks any of rights in strProject.</summary>
		private void CheckRights(string strProject, VSStoSOSRights rights)
		{
			// Every requested bit must be present, so a request for two flags fails if the user
			// holds only one. With rights disabled, nothing is checked.
			if(Server.RightsEnabled && ((GetProjectRights(strProject) & rights) != rights))
			{
				throw new ServerException(ProtocolMessage.BAD_PERMISSIONS, strProject);
			}
		}

		private void SendItemSuccess(ProtocolMessage messageOut, string strProject, string strFileName)
		{
			messageOut.Number	= ProtocolMessage.SUCCESS;
			messageOut.AddHeader( new ProtocolHeader("Project", strProject) );
			// A null name leaves out the File header.
			if(strFileName != null)
			{
				messageOut.AddHeader( new ProtocolHeader("File", strFileName) );
			}
			messageOut.Send(_socket);
		}

		/// <summary>
		/// DELETE (113): deletes the file (Project + File) or the project (Project). With Permanent
		/// (any value but "no") the item is destroyed at once.
		/// </summary>
		private void Delete(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter Delete()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strProject;
			string	strFileName;
			string	spec			= GetItemSpec(messageIn, out strProject, out strFileName);
			bool	bPermanent		= IsHeaderOn(messageIn, "Permanent");
			SOSLogger.InfoFormat("{0}: Delete item: {1} permanent: {2}", _sessionID, spec, bPermanent);
			// The root can never be deleted.
			if(IsRootSpec(spec)) throw new ServerException(ProtocolMessage.OPERATION_FAILED, spec);

			string	strParent		= (strFileName != null) ? strProject : GetParentSpec(spec);
			// Rights come from the containing project: a permanent delete needs VSSRIGHTS_DESTROY,
			// and a normal delete needs VSSRIGHTS_ADDRENREM.
			CheckRights(strParent, bPermanent ? VSStoSOSRights.VSSRIGHTS_DESTROY : VSStoSOSRights.VSSRIGHTS_ADDRENREM);

			IVSStoSOSItem vssItem	= null;
			try
			{
				vssItem		= _database.GetCurrentVSSItem(spec);
				if(vssItem == null) throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, spec);
				if(bPermanent)
				{
					vssItem.Destroy();
				}
				else
				{
					// A normal delete only sets the Deleted flag, which Recover can clear later.
					vssItem.Deleted	= true;
				}
			}
			finally
			{
				if(vssItem != null) vssItem.Dispose();
			}

			SendItemSuccess(messageOut, strProject, strFileName);
			SOSLogger.DebugFormat("{0}: Exit Delete(): {1}", _sessionID, spec);
		}

		/// <summary>
		/// Finds the deleted item of spec; 401 when there is none (a live item is not taken).
		/// </summary>
		private IVSStoSOSItem GetDeletedItem(string spec)
		{
			IVSStoSOSItem vssItem	= _database.GetVSSItem(spec, true);
			if(vssItem == null) throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, spec);
			if(!vssItem.Deleted)
			{
				// The item is disposed here because the caller never receives it.
				vssItem.Dispose();
				throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, spec);
			}
			return vssItem;
		}

		/// <summary>
		/// PURGE (128): destroys a deleted file (Project + File) or project (Project) for good.
		/// </summary>
		private void Purge(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			ChangeDeletedItem(messageIn, messageOut, true);
		}

		/// <summary>
		/// RECOVER (127): brings a deleted file (Project + File) or project (Project) back.
		/// </summary>
		private void Recover(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			ChangeDeletedItem(messageIn, messageOut, false);
		}

		private void ChangeDeletedItem(ProtocolMessage messageIn, ProtocolMessage messageOut, bool bPurge)
		{
			string	strAction		= bPurge ? "Purge" : "Recover";
			SOSLogger.DebugFormat("{0}: Enter {1}()", _sessionID, strAction);
			if(messageIn == null || messageOut == null) return;

			string	strProject;
			string	strFileName;
			string	spec			= GetItemSpec(messageIn, out strProject, out strFileName);
			SOSLogger.InfoFormat("{0}: {1} item: {2}", _sessionID, strAction, spec);
			if(IsRootSpec(spec)) throw new ServerException(ProtocolMessage.OPERATION_FAILED, spec);
			// Purge needs VSSRIGHTS_DESTROY and recover needs VSSRIGHTS_ADDRENREM on the
			// containing project.
			CheckRights((strFileName != null) ? strProject : GetParentSpec(spec), bPurge ? VSStoSOSRights.VSSRIGHTS_DESTROY : VSStoSOSRights.VSSRIGHTS_ADDRENREM);

			IVSStoSOSItem vssItem	= null;
			try
			{
				// Only an item that is already deleted is taken; a live item gets the not-found
				// error.
				vssItem		= GetDeletedItem(spec);
				if(bPurge)
				{
					vssItem.Destroy();
				}
				else
				{
					vssItem.Deleted	= false;
				}
			}
			finally
			{
				if(vssItem != null) vssItem.Dispose();
			}

			SendItemSuccess(messageOut, strProject, strFileName);
			SOSLogger.DebugFormat("{0}: Exit {1}(): {2}", _sessionID, strAction, spec);
		}

		/// <summary>
		/// RENAME (114): gives the file (Project + File) or project (Project) the name in Name.
		/// </summary>
		private void Rename(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter Rename()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strProject;
			string	strFileName;
			string	spec			= GetItemSpec(messageIn, out strProject, out strFileName);
			string	strNewName		= messageIn.GetHeaderValue("Name");
			if(String.IsNullOrEmpty(strNewName)) throw new ServerException(ProtocolMessage.MISSING_HEADER);
			SOSLogger.InfoFormat("{0}: Rename item: {1} to: {2}", _sessionID, spec, strNewName);
			// A new name containing '/', '\' or '$' is refused, and so is any rename of the root.
			if(IsRootSpec(spec) || strNewName.IndexOfAny(new char[] { '/', '\\', '$' }) >= 0)
			{
				throw new ServerException(ProtocolMessage.OPERATION_FAILED, strNewName);
			}

			string	strParent		= (strFileName != null) ? strProject : GetParentSpec(spec);
			CheckRights(strParent, VSStoSOSRights.VSSRIGHTS_ADDRENREM);

			IVSStoSOSItem vssItem	= null;
			IVSStoSOSItem vssOther	= null;
			try
			{
				vssItem		= _database.GetCurrentVSSItem(spec);
				if(vssItem == null) throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, spec);
				// A rename that changes only case skips the collision check, since the item found
				// at the new spec would be the item itself.
				if(String.Compare(vssItem.Name, strNewName, true) != 0)
				{
					string	newSpec	= ProjectPathCombine(strParent, strNewName);
					vssOther	= _database.GetCurrentVSSItem(newSpec);
					if(vssOther != null) throw new ServerException(ProtocolMessage.ALREADY_EXISTS, newSpec);
				}
				vssItem.Name	= strNewName;
			}
			finally
			{
				if(vssOther != null) vssOther.Dispose();
				if(vssItem != null) vssItem.Dispose();
			}

			if(strFileName != null)
			{
				SendItemSuccess(messageOut, strProject, strNewName);
			}
			else
			{
				// A renamed project is reported under its new spec, with no File header.
				SendItemSuccess(messageOut, ProjectPathCombine(strParent, strNewName), null);
			}
			SOSLogger.DebugFormat("{0}: Exit Rename(): {1}", _sessionID, spec);
		}

		/// <summary>
		/// Moves the item of spec into the project named by MoveTo-Project.
		/// </summary>
		private string MoveItem(ProtocolMessage messageIn, string spec, string strParent)
		{
			string	strTarget		= messageIn.GetHeaderValue("MoveTo-Project");
			if(String.IsNullOrEmpty(strTarget)) throw new ServerException(ProtocolMessage.MISSING_HEADER);
			SOSLogger.InfoFormat("{0}: Move item: {1} to: {2}", _sessionID, spec, strTarget);
			if(IsRootSpec(spec)) throw new ServerException(ProtocolMessage.OPERATION_FAILED, spec);

			// A project cannot go into itself or into one of its own subprojects.
			string	lowerTarget		= strTarget.TrimEnd('/').ToLower() + "/";
			if(lowerTarget.StartsWith(spec.ToLower() + "/"))
			{
				throw new ServerException(ProtocolMessage.OPERATION_FAILED, strTarget);
			}

			// Rights are required on both the source project and the target project.
			CheckRights(strParent, VSStoSOSRights.VSSRIGHTS_ADDRENREM);
			CheckRights(strTarget, VSStoSOSRights.VSSRIGHTS_ADDRENREM);

			IVSStoSOSItem vssItem	= null;
			IVSStoSOSItem vssTarget	= null;
			IVSStoSOSItem vssOther	= null;
			string	newSpec;
			try
			{
				vssItem		= _database.GetCurrentVSSItem(spec);
				if(vssItem == null) throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, spec);
				vssTarget	= _database.GetCurrentVSSItem(strTarget);
				if(vssTarget == null || vssTarget.Type != VSStoSOSItemType.VSSITEM_PROJECT)
				{
					throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strTarget);
				}
				newSpec		= ProjectPathCombine(vssTarget.Spec, vssItem.Name);
				// When the item already sits in the target, the would-be spec is returned without
				// a move; the finally block still disposes everything.
				if(String.Compare(GetParentSpec(spec).TrimEnd('/'), vssTarget.Spec.TrimEnd('/'), true) == 0)
				{
					// Already there: nothing to move.
					return newSpec;
				}
				// An existing item with the same name in the target blocks the move.
				vssOther	= _database.GetCurrentVSSItem(newSpec);
				if(vssOther != null) throw new ServerException(ProtocolMessage.ALREADY_EXISTS, newSpec);
				vssItem.Move(vssTarget);
			}
			finally
			{
				if(vssOther != null) vssOther.Dispose();
				if(vssTarget != null) vssTarget.Dispose();
				if(vssItem != null) vssItem.Dispose();
			}
			return newSpec;
		}

		/// <summary>
		/// MOVE_FILE (130): moves Project + File into MoveTo-Project.
		/// </summary>
		private void MoveFile(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter MoveFile()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strProject	= messageIn.GetHeaderValue("Project");
			string	strFileName	= messageIn.GetHeaderValue("File");
			if(strProject == null || String.IsNullOrEmpty(strFileName)) throw new ServerException(ProtocolMessage.MISSING_HEADER);

			MoveItem(messageIn, ProjectPathCombine(strProject, strFileName), strProject);

			// The reply names the target project exactly as it was sent in MoveTo-Project.
			SendItemSuccess(messageOut, messageIn.GetHeaderValue("MoveTo-Project"), strFileName);
			SOSLogger.DebugFormat("{0}: Exit MoveFile(): {1}", _sessionID, strFileName);
		}

		/// <summary>
		/// MOVE_PROJECT (129): moves Project into MoveTo-Project.
		/// </summary>
		private void MoveProject(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter MoveProject()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strProject	= messageIn.GetHeaderValue("Project");
			if(strProject == null) throw new ServerException(ProtocolMessage.MISSING_HEADER);
			// Trailing slashes are removed so the self-move check and GetParentSpec see "$/A"
			// rather than "$/A/".
			string	spec		= strProject.TrimEnd('/');

			string	newSpec		= MoveItem(messageIn, spec, GetParentSpec(spec));

			SendItemSuccess(messageOut, newSpec, null);
			SOSLogger.DebugFormat("{0}: Exit MoveProject(): {1}", _sessionID, strProject);
		}

		/// <summary>
		/// The server folders that strProject deploys to: for every web project holding it, that
		/// project's deploy directory plus the subfolders of strProject below the web project.
		/// </summary>
		private List<string> GetDeployDirs(string strProject)
		{
			List<string>	dirs	= new List<string>();
			if(Server.WebProjects == null) return dirs;

			string	lowerProject	= strProject.TrimEnd('/').ToLower();
			foreach(WebProject webProject in Server.WebProjects)
			{
				if(String.IsNullOrEmpty(webProject.Project) || String.IsNullOrEmpty(webProject.DeployDir)) continue;
				string	lowerWebProj	= webProject.Project.TrimEnd('/').ToLower();
				if(!lowerProject.StartsWith(lowerWebProj)) continue;
				// The character test keeps a sibling with a longer name from matching. Project
				// "$/Website" starts with web project "$/Web" but has 's' at that position, so it
				// is skipped; "$/Web/Sub" has '/' there and passes.
				if(lowerProject.Length != lowerWebProj.Length && lowerProject[lowerWebProj.Length] != '/') continue;

				string	dir		= webProject.DeployDir;
				// The part below the web project becomes subfolders: "$/Web/Sub" with deploy
				// directory D gives D combined with Sub.
				string	rest	= strProject.TrimEnd('/').Substring(lowerWebProj.Length);
				foreach(string part in rest.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
				{
					dir		= Path.Combine(dir, part);
				}
				// The test is made on a child "x" of dir, so it also covers dir being equal to
				// DeployDir. If the test fails, the whole request is refused.
				if(!IsPathInsideFolder(webProject.DeployDir, Path.Combine(dir, "x"))) throw new ServerException(ProtocolMessage.OPERATION_FAILED, strProject);
				dirs.Add(dir);
			}
			return dirs;
		}

		/// <summary>
		/// Gets the files of a project (and, when bRecursive, of its subprojects into subfolders)
		/// into strDir. Returns the number of files written.
		/// </summary>
		private int DeployProject(IVSStoSOSItem vssProject, string strDir, bool bRecursive, VSStoSOSFlags flags)
		{
			int		count			= 0;
			VSStoSOSItems vssItems	= null;
			try
			{
				// The folder is created even when the project has no files.
				Directory.CreateDirectory(strDir);
				vssItems	= vssProject.GetItems(false, VSStoSOSItemType.VSSITEM_FILE);
				foreach(IVSStoSOSItem vssFile in vssItems)
				{
					DeployFile(vssFile, strDir, flags);
					count++;
				}
				if(bRecursive)
				{
					// The file list is released before the same variable holds the subproject
					// list; the finally block disposes whichever list is current.
					vssItems.Dispose();
					vssItems	= vssProject.GetItems(false, VSStoSOSItemType.VSSITEM_PROJECT);
					foreach(IVSStoSOSItem vssSub in vssItems)
					{
						// Each subproject goes into a subfolder named after it, and its file count
						// is added to the total.
						count	+= DeployProject(vssSub, Path.Combine(strDir, vssSub.Name), bRecursive, flags);
					}
				}
			}
			finally
			{
				if(vssItems != null) vssItems.Dispose();
			}
			return count;
		}

		private void DeployFile(IVSStoSOSItem vssFile, string strDir, VSStoSOSFlags flags)
		{
			string	strLocal	= Path.Combine(strDir, vssFile.Name);
			// A file whose name would place it outside strDir is refused.
			if(!IsPathInsideFolder(strDir, strLocal)) throw new ServerException(ProtocolMessage.OPERATION_FAILED, vssFile.Spec);
			SOSLogger.DebugFormat("{0}: Deploy() {1} to {2}", _sessionID, vssFile.Spec, strLocal);
			Directory.CreateDirectory(strDir);
			vssFile.Get(strLocal, flags);
		}

		/// <summary>
		/// DEPLOY (120): gets the files of Project (or only File of it) into the deploy directory of
		/// each web project holding it, a project below the web project going to the matching
		/// subfolder. Subprojects are deployed too unless Recursive is "no".
		/// </summary>
		private void Deploy(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter Deploy()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strProject;
			string	strFileName;
			string	spec			= GetItemSpec(messageIn, out strProject, out strFileName);
			// Unlike IsHeaderOn alone, an absent Recursive means recursive here; only a "no" value
			// turns it off.
			bool	bRecursive		= messageIn.GetHeaderValue("Recursive") == null || IsHeaderOn(messageIn, "Recursive");
			SOSLogger.InfoFormat("{0}: Deploy item: {1} recursive: {2}", _sessionID, spec, bRecursive);

			CheckRights(strProject, VSStoSOSRights.VSSRIGHTS_READ);

			List<string>	dirs	= GetDeployDirs(strProject);
			if(dirs.Count == 0)
			{
				SOSLogger.ErrorFormat("{0}: Deploy() {1} is not in a web project.", _sessionID, strProject);
				throw new ServerException(ProtocolMessage.OPERATION_FAILED, strProject);
			}

			VSStoSOSFlags	flags	= VSStoSOSFlags.VSSFLAG_USERRONO | VSStoSOSFlags.VSSFLAG_REPREPLACE;
			int		count			= 0;
			IVSStoSOSItem vssItem	= null;
			try
			{
				vssItem		= _database.GetCurrentVSSItem(spec);
				if(vssItem == null) throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, spec);
				// The item is written into every deploy folder, so the count grows with each
				// folder: a project of 3 files under two web projects gives 6. A file item goes
				// straight into each folder of its project.
				foreach(string dir in dirs)
				{
					if(vssItem.Type == VSStoSOSItemType.VSSITEM_PROJECT)
					{
						count	+= DeployProject(vssItem, dir, bRecursive, flags);
					}
					else
					{
						DeployFile(vssItem, dir, flags);
						count++;
					}
				}
			}
			finally
			{
				if(vssItem != null) vssItem.Dispose();
			}
			SOSLogger.InfoFormat("{0}: Deploy() wrote {1} files.", _sessionID, count);

			messageOut.Number	= ProtocolMessage.SUCCESS;
			messageOut.AddHeader( new ProtocolHeader("Project", strProject) );
			if(strFileName != null)
			{
				messageOut.AddHeader( new ProtocolHeader("File", strFileName) );
			}
			// All target folders are reported, joined by ';'.
			messageOut.AddHeader( new ProtocolHeader("Deploy-Directory", String.Join(";", dirs.ToArray())) );
			messageOut.AddHeader( new ProtocolHeader("Num-Files", count.ToString()) );
			messageOut.Send(_socket);

			SOSLogger.DebugFormat("{0}: Exit Deploy(): {1}", _sessionID, spec);
		}
	}
}
