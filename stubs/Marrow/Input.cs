// Stand-in for the Marrow SDK's XR input (Il2CppSLZ.Marrow.Input, Il2CppSLZ.Marrow.Utilities.MarrowGame):
// the headset and the two controllers. As in the game, each value lives in a backing property
// with a native field beside it (what Feed swaps in and Kept puts back), and the public property
// reads it. The host example (or a test) sets the player's devices; each rig's OnEarlyUpdate reads them.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Input
{
    public partial class XRDevice
    {
        public XRDevice() { _Rotation_k__BackingField = Quaternion.identity; _IsConnected_k__BackingField = true; _IsTracking_k__BackingField = true; }
        public Vector3 _lastPosition;
        public Quaternion _lastRotation = Quaternion.identity;
        public double _lastUpdateTime;
        /// <summary>
        /// In Il2CppInterop's generated classes, each NativeFieldInfoPtr_ field holds the native
        /// field's info pointer, looked up when the class loads, and the matching backing property
        /// reads and writes that native field. In this stub, every such pointer is IntPtr.Zero and
        /// each backing property is a plain managed auto-property, so the values live only in
        /// managed memory.
        /// </summary>
        static readonly IntPtr NativeFieldInfoPtr__Position_k__BackingField = IntPtr.Zero;
        public Vector3 _Position_k__BackingField { get; set; }
        public Vector3 Position => _Position_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__Rotation_k__BackingField = IntPtr.Zero;
        public Quaternion _Rotation_k__BackingField { get; set; }
        public Quaternion Rotation => _Rotation_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__Velocity_k__BackingField = IntPtr.Zero;
        public Vector3 _Velocity_k__BackingField { get; set; }
        public Vector3 Velocity => _Velocity_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__AngularVelocity_k__BackingField = IntPtr.Zero;
        public Vector3 _AngularVelocity_k__BackingField { get; set; }
        public Vector3 AngularVelocity => _AngularVelocity_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__UpdateTime_k__BackingField = IntPtr.Zero;
        public double _UpdateTime_k__BackingField { get; set; }
        public double UpdateTime => _UpdateTime_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__IsConnected_k__BackingField = IntPtr.Zero;
        public bool _IsConnected_k__BackingField { get; set; }
        static readonly IntPtr NativeFieldInfoPtr__IsTracking_k__BackingField = IntPtr.Zero;
        public bool _IsTracking_k__BackingField { get; set; }
        public bool IsTracking => _IsTracking_k__BackingField;
    }

    public partial class XRHMD : XRDevice { }

    public partial class XRController : XRDevice
    {
        public bool IsConnected { [MethodImpl(MethodImplOptions.NoInlining)] get => _IsConnected_k__BackingField; }
        static readonly IntPtr NativeFieldInfoPtr__Grip_k__BackingField = IntPtr.Zero;
        public float _Grip_k__BackingField { get; set; }
        public float Grip => _Grip_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__GripForce_k__BackingField = IntPtr.Zero;
        public float _GripForce_k__BackingField { get; set; }
        public float GripForce => _GripForce_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__GripVelocity_k__BackingField = IntPtr.Zero;
        public float _GripVelocity_k__BackingField { get; set; }
        public float GripVelocity => _GripVelocity_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__Trigger_k__BackingField = IntPtr.Zero;
        public float _Trigger_k__BackingField { get; set; }
        public float Trigger => _Trigger_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__TriggerForce_k__BackingField = IntPtr.Zero;
        public float _TriggerForce_k__BackingField { get; set; }
        public float TriggerForce => _TriggerForce_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__IndexFinger_k__BackingField = IntPtr.Zero;
        public float _IndexFinger_k__BackingField { get; set; }
        public float IndexFinger => _IndexFinger_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__MiddleFinger_k__BackingField = IntPtr.Zero;
        public float _MiddleFinger_k__BackingField { get; set; }
        public float MiddleFinger => _MiddleFinger_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__RingFinger_k__BackingField = IntPtr.Zero;
        public float _RingFinger_k__BackingField { get; set; }
        public float RingFinger => _RingFinger_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__PinkyFinger_k__BackingField = IntPtr.Zero;
        public float _PinkyFinger_k__BackingField { get; set; }
        public float PinkyFinger => _PinkyFinger_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__ThumbFinger_k__BackingField = IntPtr.Zero;
        public float _ThumbFinger_k__BackingField { get; set; }
        public float ThumbFinger => _ThumbFinger_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__Joystick2DAxis_k__BackingField = IntPtr.Zero;
        public Vector2 _Joystick2DAxis_k__BackingField { get; set; }
        public Vector2 Joystick2DAxis => _Joystick2DAxis_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__Touchpad2DAxis_k__BackingField = IntPtr.Zero;
        public Vector2 _Touchpad2DAxis_k__BackingField { get; set; }
        public Vector2 Touchpad2DAxis => _Touchpad2DAxis_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__JoystickTouch_k__BackingField = IntPtr.Zero;
        public bool _JoystickTouch_k__BackingField { get; set; }
        public bool JoystickTouch => _JoystickTouch_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__JoystickButton_k__BackingField = IntPtr.Zero;
        public bool _JoystickButton_k__BackingField { get; set; }
        public bool JoystickButton => _JoystickButton_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__JoystickButtonDown_k__BackingField = IntPtr.Zero;
        public bool _JoystickButtonDown_k__BackingField { get; set; }
        public bool JoystickButtonDown => _JoystickButtonDown_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__JoystickButtonUp_k__BackingField = IntPtr.Zero;
        public bool _JoystickButtonUp_k__BackingField { get; set; }
        public bool JoystickButtonUp => _JoystickButtonUp_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__AButton_k__BackingField = IntPtr.Zero;
        public bool _AButton_k__BackingField { get; set; }
        public bool AButton => _AButton_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__AButtonDown_k__BackingField = IntPtr.Zero;
        public bool _AButtonDown_k__BackingField { get; set; }
        public bool AButtonDown => _AButtonDown_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__AButtonUp_k__BackingField = IntPtr.Zero;
        public bool _AButtonUp_k__BackingField { get; set; }
        public bool AButtonUp => _AButtonUp_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__BButton_k__BackingField = IntPtr.Zero;
        public bool _BButton_k__BackingField { get; set; }
        public bool BButton => _BButton_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__BButtonDown_k__BackingField = IntPtr.Zero;
        public bool _BButtonDown_k__BackingField { get; set; }
        public bool BButtonDown => _BButtonDown_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__BButtonUp_k__BackingField = IntPtr.Zero;
        public bool _BButtonUp_k__BackingField { get; set; }
        public bool BButtonUp => _BButtonUp_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__MenuButton_k__BackingField = IntPtr.Zero;
        public bool _MenuButton_k__BackingField { get; set; }
        public bool MenuButton => _MenuButton_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__MenuButtonDown_k__BackingField = IntPtr.Zero;
        public bool _MenuButtonDown_k__BackingField { get; set; }
        public bool MenuButtonDown => _MenuButtonDown_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__MenuButtonUp_k__BackingField = IntPtr.Zero;
        public bool _MenuButtonUp_k__BackingField { get; set; }
        public bool MenuButtonUp => _MenuButtonUp_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__TriggerButton_k__BackingField = IntPtr.Zero;
        public bool _TriggerButton_k__BackingField { get; set; }
        public bool TriggerButton => _TriggerButton_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__TriggerButtonDown_k__BackingField = IntPtr.Zero;
        public bool _TriggerButtonDown_k__BackingField { get; set; }
        public bool TriggerButtonDown => _TriggerButtonDown_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__TriggerButtonUp_k__BackingField = IntPtr.Zero;
        public bool _TriggerButtonUp_k__BackingField { get; set; }
        public bool TriggerButtonUp => _TriggerButtonUp_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__GripButton_k__BackingField = IntPtr.Zero;
        public bool _GripButton_k__BackingField { get; set; }
        public bool GripButton => _GripButton_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__GripButtonDown_k__BackingField = IntPtr.Zero;
        public bool _GripButtonDown_k__BackingField { get; set; }
        public bool GripButtonDown => _GripButtonDown_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__GripButtonUp_k__BackingField = IntPtr.Zero;
        public bool _GripButtonUp_k__BackingField { get; set; }
        public bool GripButtonUp => _GripButtonUp_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__ATouch_k__BackingField = IntPtr.Zero;
        public bool _ATouch_k__BackingField { get; set; }
        public bool ATouch => _ATouch_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__BTouch_k__BackingField = IntPtr.Zero;
        public bool _BTouch_k__BackingField { get; set; }
        public bool BTouch => _BTouch_k__BackingField;
        static readonly IntPtr NativeFieldInfoPtr__TriggerTouched_k__BackingField = IntPtr.Zero;
        public bool _TriggerTouched_k__BackingField { get; set; }
        public bool TriggerTouched => _TriggerTouched_k__BackingField;
    }

    public partial class XRApi
    {
        public XRHMD HMD { get; } = new XRHMD();
        public XRController LeftController { get; } = new XRController();
        public XRController RightController { get; } = new XRController();
    }
}

namespace Il2CppSLZ.Marrow.Utilities
{
    public static partial class MarrowGame
    {
        public static Il2CppSLZ.Marrow.Input.XRApi xr { get; } = new Il2CppSLZ.Marrow.Input.XRApi();
    }
}
