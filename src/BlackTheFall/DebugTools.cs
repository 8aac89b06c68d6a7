/*
 * Holds a marker component carrying an isPooled flag and the XML-serializable classes of a
 * play-session log. A GameSessionLog records a top-level Start event when built, opens a room each
 * time EnterCheckpoint gets a checkpoint whose mainCheckpoint is unset, appends later events to
 * the latest room, and on Finish adds an End event and writes itself as XML. A room must exist
 * before AddEvent or a secondary checkpoint is logged.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;


namespace BlackTheFall
{
	public class DestroyOnReset: MonoBehaviour
	{
		public bool isPooled = false;
	}

	#region Session Logging Classes

	[XmlInclude(typeof(Vector3))]
	public class GameSessionEventLocation
	{
		[XmlAttribute("x")]
		public float x;
		[XmlAttribute("y")]
		public float y;
		[XmlAttribute("z")]
		public float z;

		/// <summary>
		/// XmlSerializer needs a public parameterless constructor to rebuild these objects when
		/// reading.
		/// </summary>
		public GameSessionEventLocation()
		{
			x = y = z = 0.0f;
		}

		/// <summary>
		/// Copies the vector's components into the x, y and z attributes.
		/// </summary>
		public GameSessionEventLocation(Vector3 pos)
		{
			x = pos.x;
			y = pos.y;
			z = pos.z;
		}

		public Vector3 Vec3() { return new Vector3(x,y,z); }
	}
		
	public class GameSessionEvent
	{
		[XmlAttribute("name")]
		public string name;

		[XmlAttribute("time")]
		public float time;
		[XmlAttribute("description")]
		public string description;

		/// <summary>
		/// Null when the event has no position; XmlSerializer then writes no Location element.
		/// </summary>
		[XmlElement("Location")]
		public GameSessionEventLocation location;

		public GameSessionEvent()
		{
			name = String.Empty;
			time = 0.0f;
			description = String.Empty;
			location = null;
		}

		public GameSessionEvent(string name, float time, string desc, GameSessionEventLocation location)
		{
			this.name = name;
			this.time = time;
			this.description = desc;
			this.location = location;
		}
	}

	public class GameSessionRoom
	{
		[XmlAttribute("name")]
		public string name;

		[XmlArray("Events")]
		[XmlArrayItem("Event")]
		public List<GameSessionEvent> events = new List<GameSessionEvent>();
	}

	[XmlRoot("GameSession")]
	public class GameSessionLog
	{
		[XmlArray("Events")]
		[XmlArrayItem("Event")]
		public List<GameSessionEvent> events = new List<GameSessionEvent>();
		[XmlArray("Rooms")]
		[XmlArrayItem("Room")]
		public List<GameSessionRoom> rooms = new List<GameSessionRoom>();

		/// <summary>
		/// Each new log begins with a Start event stamped with real time since startup, the clock
		/// EnterCheckpoint and Finish also use.
		/// </summary>
		public GameSessionLog()
		{
			events.Add(new GameSessionEvent("Start", Time.realtimeSinceStartup, String.Empty, null));
		}

		public void EnterCheckpoint(PlayerCheckpoint checkpoint)
		{
			// A main checkpoint (one with no mainCheckpoint of its own) opens a new room. A secondary
			// checkpoint is logged as an event in the latest room.
			if(!checkpoint.mainCheckpoint)
			{
				GameSessionRoom currentRoom = new GameSessionRoom();
				currentRoom.name = checkpoint.checkpointName;
				currentRoom.events.Add(new GameSessionEvent("Start", Time.realtimeSinceStartup, String.Empty, null));
				rooms.Add(currentRoom);
			}
			else
			{
				rooms[rooms.Count-1].events.Add(new GameSessionEvent("Checkpoint", Time.realtimeSinceStartup, checkpoint.checkpointName, null));
			}
		}

		/// <summary>
		/// Appends to the most recent room; with no rooms yet the index is -1 and the list throws
		/// ArgumentOutOfRangeException, so a room must have been opened first.
		/// </summary>
		public void AddEvent(string name, float time, string description, GameSessionEventLocation location)
		{
			rooms[rooms.Count-1].events.Add(new GameSessionEvent(name, time, description, location));
		}

		public void Finish()
		{
			events.Add(new GameSessionEvent("End", Time.realtimeSinceStartup, String.Empty, null));

			XmlSerializer serializer = new XmlSerializer(typeof(GameSessionLog));
			// A new GUID in each name makes every Finish write a separate file under
			// Application.dataPath.
			string logName = "GameSession-" + Guid.NewGuid() + ".xml";
			using(FileStream fs = new FileStream(Path.Combine(Application.dataPath, logName), FileMode.Create))
			{
				serializer.Serialize(fs, this);
			}
		}
	}
	#endregion
}
