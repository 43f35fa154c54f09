/*
 * Gives an eight-byte struct copy and destroy routines that take raw pointers and pass them
 * straight to Module1.
 */
namespace fbxsdk_2012_2
{
  using System.Runtime.InteropServices;

  /// <summary>
  /// Size fixes the struct at eight bytes even though it declares no fields.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size=8)]
  internal struct KFbxDataType
  {
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe void CopyConstruct(KFbxDataType* self, KFbxDataType* source)
    {
      Module1.jx(self, source);
    }

    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe void Destroy(KFbxDataType* self)
    {
      Module1.jy(self);
    }
  }
}
