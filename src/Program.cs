/*
 * Runs a console chat client that logs a Model in over GridStandIn using the region file, user
 * name and password given as arguments. Typed lines go out as chat until end of input or /quit. A
 * timer hands queued avatars and prims to AddToScene. On exit the client logs out and prints the
 * keys of the stored terrain patches.
 */
using System;
using System.Reflection;
using System.Threading;

using OpenViewer.Framework;
using OpenViewer.Models;
using OpenViewer.Protocol;
using Math3D;
using log4net;
using log4net.Config;

namespace OpenViewer
{
	public class Program
	{
		// Usage: REGIONFILE USERNAME PASSWORD
		public static int Main(string[] args)
		{
			BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
			Model model = new Model(new GridStandIn());

			model.OnConnected += delegate { Console.WriteLine("Connected"); };
			model.OnChat += delegate(string message, string fromName, ChatType type, Guid id, Guid ownerid, Vector3 position)
			{
				Console.WriteLine("{0} ({1}): {2}", fromName, type, message);
			};

			// The length check runs first, so a short argument list never indexes args;
			// GridStandIn also fails on a missing file or an empty name or password.
			if (args.Length < 3 || !model.Login(args[0], args[1], args[2]))
			{
				Console.WriteLine("Login failed");
				return 1;
			}

			// Stands in for the render loop, which hands new entities to the scene once a frame.
			Timer frames = new Timer(delegate(object state)
			{
				// Runs on a pool thread every 100 ms from the start, alongside the replay thread
				// and the input loop.
				model.ProcessIncomingAvatars(AddToScene);
				model.ProcessIncomingPrim(AddToScene);
			}, null, 0, 100);

			string line;
			while ((line = Console.ReadLine()) != null && line != "/quit")
			{
				// The prefix is seven characters with its space, so "/shout hi" shouts "hi".
				if (line.StartsWith("/shout "))
					model.Shout(line.Substring(7));
				else
					model.Say(line);
			}

			frames.Dispose();
			// Logout makes GridStandIn's replay thread stop before its next line.
			model.Logout();
			Console.WriteLine("Terrain patches: " + string.Join(" ", model.LandMaps.Keys));
			return 0;
		}

		/// <summary>
		/// Prints the new entity, then subscribes so its later moves, rescales and shape changes
		/// are printed too.
		/// </summary>
		private static void AddToScene(Guid id, EntityObject ent)
		{
			Vector3 start = ent.StartPosition;
			Console.WriteLine("{0} ({1}) added at {2} {3} {4}", id, ent.LocalID, start.x, start.y, start.z);
			ent.OnChangePosition += delegate(Vector3 position)
			{
				Console.WriteLine("{0} moved to {1} {2} {3}", id, position.x, position.y, position.z);
			};
			ent.OnChangeScale += delegate(Vector3 scale)
			{
				Console.WriteLine("{0} scaled to {1} {2} {3}", id, scale.x, scale.y, scale.z);
			};
			ent.OnChangeShape += delegate(PrimitiveBaseShape shape)
			{
				Console.WriteLine("{0} shape changed", id);
			};
		}
	}
}
