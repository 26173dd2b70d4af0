/*
 * Holds descriptive data for a single resource, pairing its network location with a local path
 * plus folder, timestamp and size details. Each property simply reads or writes its backing field
 * with no validation, and the type is marked serializable so instances can go through .NET
 * serialization.
 */
using System;
using System.Security.Permissions;

namespace MsiInstaller.AppUpdater{
	// Class to represent a single resource object
	[Serializable()]
  public class Resource
	{
		#region Members
		private string _Name;
		private string _Url;
		private string _FilePath;
		private bool _IsFolder;
		private DateTime _LastModified;
		private bool _AddedAtRuntime;
		/// <summary>
		/// Stored as an int, so lengths above Int32.MaxValue bytes cannot be represented.
		/// </summary>
		private int _FileLength;
		#endregion

		#region Properties
		public string Name
		{
			get
			{
				return _Name;
			}
			set
			{
				_Name = value;
			}
		}
		public string Url
		{
			get
			{
				return _Url;
			}
			set
			{
				_Url = value;
			}
		}
		public string FilePath
		{
			get
			{
				return _FilePath;
			}
			set
			{
				_FilePath = value;
			}
		}
		public bool IsFolder
		{
			get
			{
				return _IsFolder;
			}
			set
			{
				_IsFolder = value;
			}
		}
		public DateTime LastModified
		{
			get
			{
				return _LastModified;
			}
			set
			{
				_LastModified = value;
			}
		}
		public bool AddedAtRuntime
		{
			get
			{
				return _AddedAtRuntime;
			}
			set
			{
				_AddedAtRuntime = value;
			}
		}
		public int FileLength
		{
			get
			{
				return _FileLength;
			}
			set
			{
				_FileLength = value;
			}
		}
		#endregion
	}
}
