/*
 * Downloads url plus fileName into a folder with WebClient and reports each step as a text message
 * to any OnFileStatusMsg subscribers. A failed download is caught rather than thrown: any partial
 * target file is deleted and the error message is reported.
 */
namespace MsiInstaller.AppUpdater{
	#region Using Directives
	using System;
	using System.IO;
	using System.Net;
	#endregion

	// Downloads a file over http(s) and tells what it does through OnFileStatusMsg
	public class WebFileLoader
	{
		#region Events
		public delegate void FileStatusEventHandler(string strMsg);
		public static event FileStatusEventHandler OnFileStatusMsg;
		#endregion

		#region Public Functions
		public static void Download(string url, string downloadTo, string fileName)
		{
			string strSource = url + fileName;
			string strTarget = Path.Combine(downloadTo, fileName);
			FileStatus(string.Format("Downloading {0} to {1}", strSource, strTarget));
			try{
				using(WebClient client = new WebClient()){
					client.DownloadFile(strSource, strTarget);
				}
				FileStatus(string.Format("Downloaded {0} bytes", new FileInfo(strTarget).Length));
			}catch(Exception ex){
				// leave no file, so the caller finds none
				if(File.Exists(strTarget))
					File.Delete(strTarget);
				FileStatus(string.Format("Download failed: {0}", ex.Message));
			}
		}
		#endregion

		#region Private Functions
		private static void FileStatus(string strMsg)
		{
			if(OnFileStatusMsg != null)
				OnFileStatusMsg(strMsg);
		}
		#endregion
	}
}
