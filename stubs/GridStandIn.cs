// Stand-in for a connection to a grid server: Login replays a region file from this machine
// as a simulator would stream it, and local chat is echoed back as the simulator does.
using System;
using System.Globalization;
using System.IO;
using System.Threading;

using OpenViewer.Framework;
using Math3D;

namespace OpenViewer.Protocol
{
	public class GridStandIn : IProtocol
	{
		private volatile bool m_connected;
		private string m_username;

		public event Connected OnConnected;
		public event LandPatch OnLandPatch;
		public event Chat OnChat;
		public event AvatarUpdate OnAvatarUpdate;
		public event NewPrim OnNewPrim;

		public bool Connected
		{
			get { return m_connected; }
		}

		public bool Login(string loginURI, string username, string password)
		{
			if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || !File.Exists(loginURI))
				return false;

			string[] lines = File.ReadAllLines(loginURI);
			m_username = username;
			m_connected = true;
			if (OnConnected != null)
				OnConnected(this);

			Thread replay = new Thread(delegate() { Replay(lines); });
			replay.IsBackground = true;
			replay.Start();
			return true;
		}

		public void Logout()
		{
			m_connected = false;
		}

		public void Say(string message)
		{
			LocalChat(message, m_username, ChatType.Say);
		}

		public void Shout(string message)
		{
			LocalChat(message, m_username, ChatType.Shout);
		}

		private void LocalChat(string message, string fromName, ChatType type)
		{
			if (OnChat != null)
				OnChat(message, fromName, type, Guid.Empty, Guid.Empty, new Vector3(0, 0, 0));
		}

		private void Replay(string[] lines)
		{
			foreach (string line in lines)
			{
				if (!m_connected)
					return;

				string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0)
					continue;

				switch (words[0])
				{
					case "land":
						float[] heights = new float[words.Length - 3];
						for (int i = 0; i < heights.Length; i++)
							heights[i] = Number(words[i + 3]);
						if (OnLandPatch != null)
							OnLandPatch(int.Parse(words[1], CultureInfo.InvariantCulture), int.Parse(words[2], CultureInfo.InvariantCulture), 16, heights);
						break;
					case "avatar":
						if (OnAvatarUpdate != null)
							OnAvatarUpdate(Guid.Parse(words[1]), uint.Parse(words[2], CultureInfo.InvariantCulture), Vector(words, 3));
						break;
					case "prim":
						PrimitiveBaseShape shape = new PrimitiveBaseShape();
						shape.Scale = Vector(words, 6);
						if (OnNewPrim != null)
							OnNewPrim(Guid.Parse(words[1]), uint.Parse(words[2], CultureInfo.InvariantCulture), Vector(words, 3), shape);
						break;
					case "chat":
						LocalChat(string.Join(" ", words, 2, words.Length - 2), words[1], ChatType.Say);
						break;
					case "wait":
						Thread.Sleep(int.Parse(words[1], CultureInfo.InvariantCulture));
						break;
				}
			}
		}

		private static float Number(string word)
		{
			return float.Parse(word, CultureInfo.InvariantCulture);
		}

		private static Vector3 Vector(string[] words, int start)
		{
			return new Vector3(Number(words[start]), Number(words[start + 1]), Number(words[start + 2]));
		}
	}
}
