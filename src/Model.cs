/*
 * Keeps the client's view of a session: terrain patches, plus the avatars and prims reported by an
 * IProtocol. Model subscribes to protocol callbacks in its constructor. Updates for known IDs go
 * straight to the stored EntityObject, which raises its own change events. Updates for unknown IDs
 * are parked in incoming queues until the caller runs ProcessIncomingAvatars or
 * ProcessIncomingPrim. Those calls move the queued entities into Entities and hand each one to a
 * scene callback. Where two dictionary locks are held at once, m_entities is always taken before
 * an incoming queue.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

using OpenViewer.Framework;
using OpenViewer.Protocol;
using OpenViewer.Models;
using Math3D;
using log4net;

namespace OpenViewer.Models
{

	public delegate void AddNewEntity(Guid entityID, EntityObject ent);
	public delegate void AvatarUpdates(Guid avatarID, uint localID, Vector3 position);
	public delegate void ChangeShape(PrimitiveBaseShape shape);
	public delegate void Connected();
	public delegate void SetPosition(Vector3 position);
	public delegate void SetScale(Vector3 scale);



	public class Model
	{
		private IProtocol m_protocol;
		/// <summary>
		/// Keyed by patch index y * 16 + x over a 16 by 16 grid, so keys run from 0 to 255.
		/// </summary>
		private Dictionary<int, float[]> m_landMaps = new Dictionary<int, float[]>();
		private Dictionary<Guid, EntityObject> m_entities = new Dictionary<Guid, EntityObject>();
		/// <summary>
		/// Avatars seen for the first time that are not yet in m_entities; ProcessIncomingAvatars
		/// drains this queue.
		/// </summary>
		private Dictionary<Guid, EntityObject> m_incomingAvatars = new Dictionary<Guid, EntityObject>();
		private Dictionary<Guid, EntityObject> m_incomingPrims = new Dictionary<Guid, EntityObject>();

		private static readonly ILog m_log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public Dictionary<int, float[]> LandMaps
		{
			get { return m_landMaps; }
		}

		public Dictionary<Guid, EntityObject> Entities
		{
			get { return m_entities; }
		}

		public Model(IProtocol protocol)
		{
			m_protocol = protocol;

			m_protocol.OnConnected += new Protocol.Connected(connectedCallback);
			m_protocol.OnLandPatch += new Protocol.LandPatch(landPatchCallback);
			m_protocol.OnChat += new Protocol.Chat(chatCallback);
			m_protocol.OnAvatarUpdate += new Protocol.AvatarUpdate(avatarUpdateCallback);
			m_protocol.OnNewPrim += new Protocol.NewPrim(NewPrim);

			// Protocol avatar updates pass through OnAvatar, so HandleAvatarUpdate runs alongside
			// any outside subscribers of that event.
			OnAvatar += new AvatarUpdates(HandleAvatarUpdate);
		}

		public bool Login(string loginURI, string username, string password)
		{
			return m_protocol.Login(loginURI, username, password);
		}

		public void Logout()
		{
			m_protocol.Logout();
		}

		public bool Connected
		{
			get { return m_protocol.Connected; }
		}

		public void Say(string message)
		{
			m_protocol.Say(message);
		}

		public void Shout(string message)
		{
			m_protocol.Shout(message);
		}

		private void connectedCallback(object sender)
		{
			if (OnConnected != null)
				OnConnected();
		}

		private void chatCallback(string message, string fromName, Protocol.ChatType type, Guid id, Guid ownerid, Vector3 position)
		{
			if (OnChat != null)
			{
				OnChat(message, fromName, type, id, ownerid, position);
			}
		}

		public event Protocol.Chat OnChat;

		public event Connected OnConnected;

		/// <summary>
		/// Patches outside 0..15 on either axis are logged and dropped. For x = 3, y = 2 the key is
		/// 35. Only the first patch stored for a key is kept, and later data for the same patch is
		/// ignored.
		/// </summary>
		private void landPatchCallback(int x, int y, int width, float[] data)
		{
			if (x < 0 || x > 15 || y < 0 || y > 15)
			{
				m_log.WarnFormat("Invalid land patch ({0}, {1}) received from server", x, y);
				return;
			}

			lock (m_landMaps)
			{
				if (!m_landMaps.ContainsKey(y * 16 + x))
				{
					m_landMaps.Add(y * 16 + x, data);
				}
			}
		}

		private void avatarUpdateCallback(Guid avatarID, UInt32 localID, Vector3 position)
		{
			if (OnAvatar != null)
			{
				OnAvatar(avatarID, localID, position);
			}
		}

		public event AvatarUpdates OnAvatar;

		public void HandleAvatarUpdate(Guid avatarID, UInt32 localID, Vector3 position)
		{
			// A known avatar only gets a position event. An unknown avatar is queued once with its
			// first position as StartPosition. Further updates for it are dropped until it has
			// been processed.
			if (avatarID != Guid.Empty) // Our UUIDs are reported as zeroes
			{
				lock (m_entities)
				{
					if (m_entities.ContainsKey(avatarID))
					{
						EntityObject ent = m_entities[avatarID];
						ent.Position = position;
					}
					else
					{
						lock (m_incomingAvatars)
						{
							if (! m_incomingAvatars.ContainsKey(avatarID))
							{
								EntityObject ent = new EntityObject();
								ent.FullID = avatarID;
								ent.LocalID = localID;
								ent.StartPosition = position;
								m_incomingAvatars[avatarID] = ent;
							}
						}
					}
				}
			}
			else
			{
				// With no GUID, the update is matched by LocalID against every stored entity. A
				// LocalID of 0 is ignored.
				if (localID != 0)
				{
					lock (m_entities)
					{
						foreach (EntityObject o in m_entities.Values)
						{
							if (o.LocalID == localID)
							{
								o.Position = position;
							}
						}
					}
				}
			}
		}

		public void ProcessIncomingAvatars(AddNewEntity sceneAddAvatar)
		{
			// Count is read without the lock as a cheap early exit. A snapshot is then taken and
			// the queue cleared under the lock, so new arrivals go to the next call rather than
			// being lost.
			if (m_incomingAvatars.Count > 0)
			{
				m_log.Debug(string.Format("incoming avatar count {0}", m_incomingAvatars.Count));
				Dictionary<Guid, EntityObject> incAv;
				lock (m_incomingAvatars)
				{
					incAv = new Dictionary<Guid, EntityObject>(m_incomingAvatars);
					m_incomingAvatars.Clear();
				}
				foreach (KeyValuePair<Guid, EntityObject> kvp in incAv)
				{
					AddAvatar(kvp.Key, kvp.Value, sceneAddAvatar);
				}
			}
		}

		/// <summary>
		/// An ID that is already stored is skipped, so the scene callback fires at most once per
		/// ID. The callback runs while m_entities is locked.
		/// </summary>
		private void AddAvatar(Guid avatarID, EntityObject mEntity, AddNewEntity sceneAvatarHandler)
		{
			lock (m_entities)
			{
				if (! m_entities.ContainsKey(avatarID))
				{
					m_entities[avatarID] = mEntity;
					if (sceneAvatarHandler != null)
					{
						sceneAvatarHandler(avatarID, mEntity);
					}
				}
			}
		}

		private void NewPrim(Guid primID, uint localID, Vector3 position, PrimitiveBaseShape shape)
		{
			HandlePrimUpdate(primID, localID, position, shape);
		}

		public void HandlePrimUpdate(Guid primID, uint localID, Vector3 position, PrimitiveBaseShape shape)
		{
			// Mirrors HandleAvatarUpdate, but a known prim also receives scale and shape events.
			// On that path shape must be non-null, because shape.Scale is read.
			if (primID != Guid.Empty) // Our UUIDs are reported as zeroes
			{
				lock (m_entities)
				{
					if (m_entities.ContainsKey(primID))
					{
						EntityObject ent = m_entities[primID];
						ent.Position = position;
						ent.Scale = shape.Scale;
						ent.UpdateShape(shape);
					}
					else
					{
						lock (m_incomingPrims)
						{
							if (!m_incomingPrims.ContainsKey(primID))
							{
								EntityObject ent = new EntityObject();
								ent.FullID = primID;
								ent.LocalID = localID;
								ent.StartPosition = position;
								ent.PrimShape = shape;
								m_incomingPrims[primID] = ent;
							}
						}
					}
				}
			}
			else
			{
				if (localID != 0)
				{
					lock (m_entities)
					{
						foreach (EntityObject o in m_entities.Values)
						{
							if (o.LocalID == localID)
							{
								o.Position = position;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Same snapshot-and-clear pattern as ProcessIncomingAvatars, applied to the prim queue.
		/// </summary>
		public void ProcessIncomingPrim(AddNewEntity sceneAddPrim)
		{
			if (m_incomingPrims.Count > 0)
			{
				Dictionary<Guid, EntityObject> incPrims;
				lock (m_incomingPrims)
				{
					incPrims = new Dictionary<Guid, EntityObject>(m_incomingPrims);
					m_incomingPrims.Clear();
				}
				foreach (KeyValuePair<Guid, EntityObject> kvp in incPrims)
				{
					AddPrim(kvp.Key, kvp.Value, sceneAddPrim);
				}
			}
		}

		private void AddPrim(Guid primID, EntityObject mEntity, AddNewEntity scenePrimHandler)
		{
			lock (m_entities)
			{
				if (!m_entities.ContainsKey(primID))
				{
					m_entities[primID] = mEntity;
					if (scenePrimHandler != null)
					{
						scenePrimHandler(primID, mEntity);
					}
				}
			}
		}

	}

	/// <summary>
	/// Holds identity and starting data for one avatar or prim. Later changes are not stored on the
	/// object; they are only forwarded to event subscribers.
	/// </summary>
	public class EntityObject
	{
		public Guid FullID;
		public UInt32 LocalID;
		public Vector3 StartPosition;

		public PrimitiveBaseShape PrimShape;
		public event SetPosition OnChangePosition;
		public event SetScale OnChangeScale;
		public event ChangeShape OnChangeShape;

		//handling changes of position
		public Vector3 Position
		{
			// Write-only: the value is passed to OnChangePosition subscribers and not kept, so it
			// is lost if nothing has subscribed.
			set { TriggerChangePosition(value); }
		}

		//handling change of scale
		public Vector3 Scale
		{
            set { TriggerChangeScale(value); }
		}

		//handling change of shape
		public void UpdateShape(PrimitiveBaseShape shape)
		{
			// PrimShape is not replaced here. Only subscribers see the new shape.
			if (OnChangeShape != null)
			{
				OnChangeShape(shape);
			}
		}

		public void TriggerChangePosition(Vector3 position)
		{
			if (OnChangePosition != null)
			{
				OnChangePosition(position);
			}
		}

		public void TriggerChangeScale(Vector3 scale)
		{
			if (OnChangeScale != null)
			{
				OnChangeScale(scale);
			}
		}

	}
}
