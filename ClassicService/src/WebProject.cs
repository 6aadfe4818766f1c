using System;

namespace ClassicService
{
	/// <summary>
	/// A project whose files are deployed to a folder on the server (server.web_project.N / server.deploy_dir.N).
	/// </summary>
	public class WebProject
	{
		public string Project;
		public string DeployDir;
	}
}
