/*
 * Saves, loads and deletes IData objects as BSON files named fileName plus ".bson". While Steam is
 * initialized, Save and Load use Steam Remote Storage and ignore the path argument; otherwise they
 * use a file in that local directory.
 */
using System.IO;
using UnityEngine;
using Kernys.Bson;

namespace BlackTheFall
{
	public static class DataManager
	{
		//
		//	Data save methods
		//
		public static readonly string path = Application.persistentDataPath + Path.DirectorySeparatorChar + "Data";
			
		public static void Save<T>(string path, T data, string fileName) where T : IData, new()
		{
			if(SteamManager.Initialized)
			{
				Debug.Log("Saving spawn data to Steam Cloud.");
				// Save to the Steam Cloud.
				byte[] bytes = SimpleBSON.Dump(data.ToBson());

				Steamworks.SteamRemoteStorage.FileWrite( fileName + ".bson",  bytes,  bytes.Length);
			}
			else
			{
				// Save to file
				string fullPath = path + Path.DirectorySeparatorChar + fileName + ".bson";
				
				// Creates the directory on first save; FileMode.Create truncates an existing file,
				// so each save replaces the last one.
				if(!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
				}
				
				// Create or open a file
				using(Stream file = File.Open(fullPath, FileMode.Create))
				{
					byte[] bytes = SimpleBSON.Dump(data.ToBson());
					file.Write(bytes, 0, bytes.Length);
				}
			}
		}
		
		// Returns whether the load was successful or not
		public static bool Load<T>(string path, T data, string fileName) where T : IData, new()
		{
			if(SteamManager.Initialized)
			{
				Debug.Log("Loading spawn data from Steam Cloud.");

				// Load from the Steam Cloud.
				string name = fileName + ".bson";
				
				if(!Steamworks.SteamRemoteStorage.FileExists(name))
				{
					Debug.Log("No Steam Cloud spawn data!");
					return false;
				}
				
				// An existing but empty cloud file counts as success and leaves data untouched.
				int fileSize = Steamworks.SteamRemoteStorage.GetFileSize(name);
				if(fileSize == 0)
					return true;
				
				byte[] bytes = new byte[ fileSize ];
				
				Steamworks.SteamRemoteStorage.FileRead(fileName + ".bson", bytes, fileSize);
				
				// FromBson fills the passed object in place, which the caller sees only if T is a
				// reference type.
				data.FromBson(SimpleBSON.Load(bytes));
			}
			else
			{
				// Load from local file
				string fullPath = path + Path.DirectorySeparatorChar + fileName + ".bson";
				if(!File.Exists(fullPath))
				{
					return false;
				}
				
				// Create or open a file
				using(Stream file = File.Open(fullPath, FileMode.Open))
				{
					int fileLength = (int)file.Length;
					byte[] bytes = new byte[fileLength];
					int bytesRead, readOffset = 0;
					 // Read may return fewer bytes than asked, so it repeats until it returns 0; a
					 // 10-byte file read as 6 then 4 bytes ends with readOffset 10.
					 while((bytesRead = file.Read(bytes, readOffset, fileLength - readOffset)) > 0)
					 {
						readOffset += bytesRead;
					 }
					
					if(fileLength > 0)
						data.FromBson(SimpleBSON.Load(bytes));
				}
			}

			return true;
		}
		
		/// <summary>
		/// Only removes a local file, and does nothing when it is missing.
		/// </summary>
		public static void Delete(string path, string fileName)
		{
			string fullPath = path + Path.DirectorySeparatorChar + fileName + ".bson";
			if(File.Exists(fullPath))
			{
				File.Delete(fullPath);
			}
		}
	}
}
