// Stand-in for SlimDX (a DirectX wrapper with no Linux build): the vector members this library uses.
using System;

namespace SlimDX
{
	public struct Vector3
	{
		public float X, Y, Z;

		public Vector3(float x, float y, float z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public float this[int index]
		{
			get
			{
				switch (index)
				{
				case 0: return X;
				case 1: return Y;
				case 2: return Z;
				default: throw new ArgumentOutOfRangeException("index");
				}
			}
		}
	}

	public struct Vector4
	{
		public float X, Y, Z, W;

		public Vector4(float x, float y, float z, float w)
		{
			X = x;
			Y = y;
			Z = z;
			W = w;
		}
	}
}
