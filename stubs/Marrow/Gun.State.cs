// Stand-in for the Marrow SDK's guns (Il2CppSLZ.Marrow), their IL2CPP side: as in the game, each of
// a gun's own state properties, and its slide's and pump's, has a native field beside it (what
// GunState reads and writes a gun's state by).
using System;

namespace Il2CppSLZ.Marrow
{
    public partial class Gun
    {
        static readonly IntPtr NativeFieldInfoPtr_slideState = IntPtr.Zero;
        static readonly IntPtr NativeFieldInfoPtr_hammerState = IntPtr.Zero;
        static readonly IntPtr NativeFieldInfoPtr_cartridgeState = IntPtr.Zero;
        static readonly IntPtr NativeFieldInfoPtr_isCharged = IntPtr.Zero;
        static readonly IntPtr NativeFieldInfoPtr_hasFiredOnce = IntPtr.Zero;
        static readonly IntPtr NativeFieldInfoPtr__hasMagState = IntPtr.Zero;
        static readonly IntPtr NativeFieldInfoPtr__magState = IntPtr.Zero;
        static readonly IntPtr NativeFieldInfoPtr_chamberedCartridge = IntPtr.Zero;
        static readonly IntPtr NativeFieldInfoPtr_defaultCartridge = IntPtr.Zero;
        static readonly IntPtr NativeFieldInfoPtr_defaultMagazine = IntPtr.Zero;
    }

    public partial class SlideVirtualController
    {
        static readonly IntPtr NativeFieldInfoPtr__currentPerc = IntPtr.Zero;
        static readonly IntPtr NativeFieldInfoPtr__isFrozen = IntPtr.Zero;
    }

    public partial class PumpShotgunVirtualController
    {
        static readonly IntPtr NativeFieldInfoPtr__currentPerc = IntPtr.Zero;
        static readonly IntPtr NativeFieldInfoPtr__virtualPerc = IntPtr.Zero;
        static readonly IntPtr NativeFieldInfoPtr__lastDeltaMag = IntPtr.Zero;
        static readonly IntPtr NativeFieldInfoPtr__slideDistance = IntPtr.Zero;
        static readonly IntPtr NativeFieldInfoPtr__isFrozen = IntPtr.Zero;
        static readonly IntPtr NativeFieldInfoPtr_pullDistance = IntPtr.Zero;
    }
}
