/*
 * Defines the contract between Model and a connection: the connection reports connection, terrain,
 * chat, avatars and new prims through these events, and Model drives it through Login, Logout, Say
 * and Shout.
 */
using System;

using OpenViewer.Framework;
using Math3D;

namespace OpenViewer.Protocol
{
	public delegate void Connected(object sender);
	/// <summary>
	/// Both connections shown pass 16 as width.
	/// </summary>
	public delegate void LandPatch(int x, int y, int width, float[] data);
	public delegate void Chat(string message, string fromName, ChatType type, Guid id, Guid ownerid, Vector3 position);
	public delegate void AvatarUpdate(Guid avatarID, uint localID, Vector3 position);
	public delegate void NewPrim(Guid primID, uint localID, Vector3 position, PrimitiveBaseShape shape);

	public enum ChatType
	{
		Say,
		Shout
	}

	public interface IProtocol
	{
		event Connected OnConnected;
		event LandPatch OnLandPatch;
		event Chat OnChat;
		event AvatarUpdate OnAvatarUpdate;
		event NewPrim OnNewPrim;

		bool Login(string loginURI, string username, string password);
		void Logout();
		bool Connected { get; }
		void Say(string message);
		void Shout(string message);
	}
}
