// Stand-in for the FBX SDK's native KFbxDataType copy-constructor (jx) and destructor (jy).
using fbxsdk_2012_2;

internal partial class Module1
{
	internal unsafe static void jx(KFbxDataType* self, KFbxDataType* source)
	{
		*self = *source;
	}

	internal unsafe static void jy(KFbxDataType* self)
	{
		*self = default(KFbxDataType);
	}
}
