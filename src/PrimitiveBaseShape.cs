/*
 * Holds a primitive's shape data; here only its scale vector.
 */
using Math3D;

namespace OpenViewer.Framework
{
	public class PrimitiveBaseShape
	{
		public Vector3 Scale;
	}
}
