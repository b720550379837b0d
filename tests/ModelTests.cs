/*
 * Tests Model against FakeProtocol, which records the Model's calls as strings and lets each test
 * raise the connection's events by hand. Watch plays the scene, logging each entity handed out and
 * its later events, so tests compare that log with the expected sequence.
 */
using System;
using System.Collections.Generic;

using OpenViewer.Framework;
using OpenViewer.Models;
using OpenViewer.Protocol;
using Math3D;
using Xunit;

namespace OpenViewer.Tests
{
	// Fake connection that records calls and raises the protocol's events on demand.
	class FakeProtocol : IProtocol
	{
		public event Protocol.Connected OnConnected;
		public event LandPatch OnLandPatch;
		public event Chat OnChat;
		public event AvatarUpdate OnAvatarUpdate;
		public event NewPrim OnNewPrim;

		/// <summary>
		/// Login, Logout, Say and Shout each append one line here, in call order.
		/// </summary>
		public List<string> Calls = new List<string>();
		public bool IsConnected;

		public bool Login(string loginURI, string username, string password)
		{
			Calls.Add("login " + loginURI + " " + username + " " + password);
			// Only "secret" succeeds, and IsConnected stays as it is; only Connect sets it.
			return password == "secret";
		}

		public void Logout()
		{
			Calls.Add("logout");
		}

		public bool Connected
		{
			get { return IsConnected; }
		}

		public void Say(string message)
		{
			Calls.Add("say " + message);
		}

		public void Shout(string message)
		{
			Calls.Add("shout " + message);
		}

		/// <summary>
		/// This and the helpers below raise their event with no null check, so a handler must
		/// already be attached.
		/// </summary>
		public void Connect()
		{
			IsConnected = true;
			OnConnected(this);
		}

		public void Patch(int x, int y, float[] data)
		{
			OnLandPatch(x, y, 16, data);
		}

		public void Hear(string message, string fromName, ChatType type, Guid id, Vector3 position)
		{
			OnChat(message, fromName, type, id, id, position);
		}

		public void Avatar(Guid id, uint localID, float x)
		{
			OnAvatarUpdate(id, localID, new Vector3(x, 0, 0));
		}

		public void Prim(Guid id, uint localID, float x, PrimitiveBaseShape shape)
		{
			OnNewPrim(id, localID, new Vector3(x, 0, 0), shape);
		}
	}

	public class ModelTests
	{
		private FakeProtocol m_protocol = new FakeProtocol();
		private Model m_model;
		private List<string> m_seen = new List<string>();

		public ModelTests()
		{
			m_model = new Model(m_protocol);
		}

		private void Watch(Guid id, EntityObject ent)
		{
			// Scale is logged by y, so a scale of (2, 3, 4) shows as 3.
			m_seen.Add("added " + ent.LocalID + " " + ent.StartPosition.x);
			ent.OnChangePosition += delegate(Vector3 position) { m_seen.Add("moved " + position.x); };
			ent.OnChangeScale += delegate(Vector3 scale) { m_seen.Add("scaled " + scale.y); };
			ent.OnChangeShape += delegate(PrimitiveBaseShape shape) { m_seen.Add("shape"); };
		}

		[Fact]
		public void LogsInAndOut()
		{
			bool connected = false;
			m_model.OnConnected += delegate { connected = true; };

			Assert.False(m_model.Login("http://grid", "Test User", "wrong"));
			Assert.True(m_model.Login("http://grid", "Test User", "secret"));
			// A successful login leaves Model.Connected false until the fake raises OnConnected.
			Assert.False(m_model.Connected);
			m_protocol.Connect();
			Assert.True(connected);
			Assert.True(m_model.Connected);
			m_model.Logout();

			Assert.Equal(new string[] { "login http://grid Test User wrong", "login http://grid Test User secret", "logout" }, m_protocol.Calls);
		}

		[Fact]
		public void SaysShoutsAndHearsChat()
		{
			string heard = null;
			m_model.OnChat += delegate(string message, string fromName, ChatType type, Guid id, Guid ownerid, Vector3 position)
			{
				heard = message + "|" + fromName + "|" + type + "|" + id + "|" + position.z;
			};

			m_model.Say("hello");
			m_model.Shout("HEY");
			Guid speaker = Guid.NewGuid();
			m_protocol.Hear("hi there", "Ann", ChatType.Shout, speaker, new Vector3(1, 2, 3));

			Assert.Equal(new string[] { "say hello", "shout HEY" }, m_protocol.Calls);
			Assert.Equal("hi there|Ann|Shout|" + speaker + "|3", heard);
		}

		[Fact]
		public void StoresTerrainPatchesOfTheGrid()
		{
			float[] first = new float[] { 1 };
			m_protocol.Patch(3, 2, first);
			m_protocol.Patch(3, 2, new float[] { 2 });
			m_protocol.Patch(16, 0, first);
			m_protocol.Patch(0, -1, first);

			// The expected key 35 is 2 * 16 + 3; the repeat at (3, 2) must keep the first array,
			// and x 16 or y -1 must leave no entry.
			Assert.Equal(new int[] { 35 }, m_model.LandMaps.Keys);
			Assert.Same(first, m_model.LandMaps[35]);
		}

		[Fact]
		public void QueuesAvatarsThenMovesThem()
		{
			Guid id = Guid.NewGuid();
			m_protocol.Avatar(id, 7, 1);
			m_protocol.Avatar(id, 7, 2);
			// Updates before the first Process call only queue.
			Assert.Empty(m_model.Entities);

			m_model.ProcessIncomingAvatars(Watch);
			m_model.ProcessIncomingAvatars(Watch);
			m_protocol.Avatar(id, 7, 3);
			m_protocol.Avatar(Guid.Empty, 7, 4);
			m_protocol.Avatar(Guid.Empty, 0, 5);

			// Two queued updates for one ID give one entity at x 1, and the second Process adds
			// nothing; an empty Guid with local ID 7 must still move it, one with local ID 0 must
			// not.
			Assert.Equal(new string[] { "added 7 1", "moved 3", "moved 4" }, m_seen);
		}

		[Fact]
		public void QueuesPrimsThenChangesThemOnce()
		{
			Guid id = Guid.NewGuid();
			PrimitiveBaseShape shape = new PrimitiveBaseShape();
			m_protocol.Prim(id, 9, 1, shape);
			Assert.Empty(m_model.Entities);

			m_model.ProcessIncomingPrim(Watch);
			Assert.Same(shape, m_model.Entities[id].PrimShape);
			PrimitiveBaseShape bigger = new PrimitiveBaseShape();
			bigger.Scale = new Vector3(2, 3, 4);
			m_protocol.Prim(id, 9, 5, bigger);
			m_protocol.Prim(Guid.Empty, 9, 6, bigger);

			// The same shape sent again must raise only the move.
			Assert.Equal(new string[] { "added 9 1", "moved 5", "scaled 3", "shape", "moved 6" }, m_seen);
		}
	}
}
