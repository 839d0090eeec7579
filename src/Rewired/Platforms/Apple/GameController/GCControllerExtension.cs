using UnityEngine;
using System;
using Rewired;
using Rewired.Utils;
using Rewired.Data;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Platforms.Apple.GameController;
using Rewired.Platforms.Apple.GameController.Native;
using Rewired.ControllerExtensions;

namespace Rewired.Platforms.Apple.GameController {
    /// <summary>
    /// Some properties and methods are only available through an Extension after receiving the OnControllerConnected event. You must cast the Extension to access these properties and methods.
    /// Example:
    /// GCControllerExtension nativeExt = player.controllers.ActiveController.extension as GCControllerExtension; // cast the Extension to the correct type
    /// </summary>
    public abstract class GCControllerExtension : Controller.Extension {

        /// <summary>
        /// Wraps the updater so it can be passed to the base Extension as an
        /// IControllerExtensionSource; a null updater is rejected here so later casts of
        /// GetSource() always find one.
        /// </summary>
        internal class ExtensionSource : IControllerExtensionSource {
            public readonly ExtensionUpdater Source;

            public ExtensionSource(ExtensionUpdater source) {
                if (source == null) {
                    throw new ArgumentNullException("source");
                }
                Source = source;
            }
        }

        private global::IElementIdentifierLookup _elementMapper;
        
        /// <summary>
        /// Assumes GetSource() returns an ExtensionSource; any other source type makes the cast
        /// yield null and the member access throw.
        /// </summary>
        private ExtensionUpdater Updater {
            get {
                return (GetSource() as ExtensionSource).Source;
            }
        }
        
        internal Rewired.Controller OwnerController {
            get {
                return GetController<Rewired.Controller>();
            }
        }

        /// <summary>
        /// Optional lookup from element type and index to a native element; while it is null every
        /// name query returns an empty string.
        /// </summary>
        internal global::IElementIdentifierLookup ElementMapper {
            get {
                return _elementMapper;
            }
            set {
                _elementMapper = value;
            }
        }

        internal GCControllerExtension(ExtensionSource source) : base(source) {}

        /// <summary>
        /// Copy constructor.
        /// </summary>
        protected GCControllerExtension(GCControllerExtension other) : base(other) {
            // Shares the same lookup with the copy rather than duplicating it.
            _elementMapper = other._elementMapper;
        }

        /// <summary>
        /// Native Player Index of the controller.
        /// Returns Unknown if valid native player index not available for this controller.
        /// </summary>
        public GCControllerPlayerIndex nativePlayerIndex {
            get {
                // A mismatched ReInput id means this extension belongs to an earlier or different
                // Rewired session; CheckInitialized reports that, and the native updater is never
                // touched.
                if (ReInput._id != _reInputId) {
                    ReInput.CheckInitialized(_reInputId);
                    return GCControllerPlayerIndex.Unset;
                }
                return Updater.GetNativePlayerIndex();
            }
        }

        /// <summary>
        /// Native GCController pointer.
        /// Returns IntPtr.Zero if native pointer not available for this controller.
        /// </summary>
        public IntPtr nativeDevicePointer {
            get {
                // Same session check as nativePlayerIndex; stale extensions get IntPtr.Zero
                // instead of a pointer from the updater.
                if (ReInput._id != _reInputId) {
                    ReInput.CheckInitialized(_reInputId);
                    return System.IntPtr.Zero;
                }
                return Updater.GetNativeDevicePointer();
            }
        }

        /// <summary>
        /// Gets the iOS name of an SF Symbol that may be used to represent a button using the element identifier id.
        /// 
        /// Use this if you want the element to represent the assigned action and not a specific native button that may differ from the assigned action on other controllers.
        /// </summary>
        /// <param name="elementIdentifierId">The element identifier ID.</param>
        public string GetElementSfSymbolsName(int elementIdentifierId) {
            // Stale session returns an empty string, the same result as an element with no native
            // match, so callers only need to test for empty.
            if (ReInput._id != _reInputId) {
                ReInput.CheckInitialized(_reInputId);
                return string.Empty;
            }

            RWControllerElementIdentifier elementIdentifier;
            uint elementIndex;
            // Fails for unknown ids, unsupported element types, or when no element mapper is set.
            if (!TryGetNativeElement(elementIdentifierId, out elementIdentifier, out elementIndex))
                return string.Empty;

            return Updater.GetSfSymbolsName(elementIdentifier, elementIndex);
        }

        /// <summary>
        /// Gets the iOS name of an SF Symbol that may be used to represent a button using the element identifier id.
        /// 
        /// Use this if you want the element to represent a specific native button instead of just the assigned action.
        /// </summary>
        /// <param name="elementIdentifierId">The element identifier ID.</param>
        public string GetElementUnmappedSfSymbolsName(int elementIdentifierId) {
            // Same session check and empty-string fallback as GetElementSfSymbolsName; only the
            // final updater call differs.
            if (ReInput._id != _reInputId) {
                ReInput.CheckInitialized(_reInputId);
                return string.Empty;
            }

            RWControllerElementIdentifier elementIdentifier;
            uint elementIndex;
            if (!TryGetNativeElement(elementIdentifierId, out elementIdentifier, out elementIndex))
                return string.Empty;

            return Updater.GetUnmappedSfSymbolsName(elementIdentifier, elementIndex);
        }

        /// <summary>
        /// Gets the iOS system localized name to use for a button using the element identifier id.
        /// 
        /// Use this if you want the element to represent the assigned action and not a specific native button that may differ from the assigned action on other controllers.
        /// </summary>
        /// <param name="elementIdentifierId">Element Identifier ID</param>
        public string GetElementLocalizedName(int elementIdentifierId) {
            // Same session check and empty-string fallback as the other name getters.
            if (ReInput._id != _reInputId) {
                ReInput.CheckInitialized(_reInputId);
                return string.Empty;
            }

            RWControllerElementIdentifier elementIdentifier;
            uint elementIndex;
            if (!TryGetNativeElement(elementIdentifierId, out elementIdentifier, out elementIndex))
                return string.Empty;

            return Updater.GetLocalizedName(elementIdentifier, elementIndex);
        }

        /// <summary>
        /// Gets the iOS system localized name to use for a button using the element identifier id.
        /// 
        /// Use this if you want the element to represent a specific native button instead of just the assigned action.
        /// </summary>
        /// <param name="elementIdentifierId">Element Identifier ID</param>
        public string GetElementUnmappedLocalizedName(int elementIdentifierId) {
            // Same session check and empty-string fallback as the other name getters.
            if (ReInput._id != _reInputId) {
                ReInput.CheckInitialized(_reInputId);
                return string.Empty;
            }

            RWControllerElementIdentifier elementIdentifier;
            uint elementIndex;
            if (!TryGetNativeElement(elementIdentifierId, out elementIdentifier, out elementIndex))
                return string.Empty;

            return Updater.GetUnmappedLocalizedName(elementIdentifier, elementIndex);
        }
        
        /// <summary>
        /// Clears the managed state first, then the native device state, so both sides start from a
        /// reset together.
        /// </summary>
        internal override void ResetNative() {
            base.Clear();
            Updater.ResetDeviceState();
        }

        internal virtual void ProcessFrame(ref ControllerElementEvent elementEvent) {
            if (Updater == null) {
                return;
            }
            Updater.ProcessFrame(ref elementEvent);
        }

        /// <summary>
        /// Converts a Rewired element identifier id into the element's position within its own kind
        /// (button, axis, 2D axis, hat or d-pad), then lets the mapper translate type plus index
        /// into a native element. Outputs are None and 0 whenever false is returned.
        /// </summary>
        private bool TryGetNativeElement(int elementIdentifierId, out RWControllerElementIdentifier elementIdentifier, out uint elementIndex) {
            // Find the element identifier handle
            if (_elementMapper != null) {
                ControllerElementIdentifier elementIdentifierData = OwnerController.GetElementIdentifierById(elementIdentifierId);
                if (elementIdentifierData != null) {
                    var elementType = elementIdentifierData.elementType;

                    // found separates a real match from a case that fell through; for Button and
                    // Axis it is set even if the index lookup gives a negative value, and the
                    // mapper then decides.
                    int index = -1;
                    bool found = false;
                    switch (elementType) {
                        case ControllerElementType.Button:
                        {
                            index = OwnerController.GetButtonIndexById(elementIdentifierId);
                            found = true;
                        }
                        break;

                        case ControllerElementType.Axis:
                        {
                            // Axis ids only resolve on controllers that carry axes; otherwise
                            // found stays false.
                            if (!(OwnerController is ControllerWithAxes))
                            {
                                break;
                            }

                            index = (OwnerController as ControllerWithAxes).GetAxisIndexById(elementIdentifierId);
                            found = true;
                        }
                        break;

                        case ControllerElementType.CompoundElement:
                        {
                            Controller.CompoundElement compoundElement = OwnerController.GetCompoundElementById(elementIdentifierId);
                            if (compoundElement == null)
                            {
                                break;
                            }

                            var compoundType = compoundElement.type;
                            // Compound types not listed here leave found false.
                            switch (compoundType)
                            {
                                case CompoundControllerElementType.Axis2D:
                                {
                                    if (!(OwnerController is ControllerWithAxes))
                                    {
                                        break;
                                    }

                                    // Linear search by id; the position in Axes2D is the index the
                                    // mapper expects.
                                    index = -1;
                                    ControllerWithAxes cont = (OwnerController as ControllerWithAxes);
                                    for(int i = 0; i < cont.axis2DCount; i++)
                                    {
                                        if (cont.Axes2D[i].id == elementIdentifierId)
                                        {
                                            index = i;
                                            break;
                                        }
                                    }
                                    found = index >= 0;
                                }
                                break;

                                case CompoundControllerElementType.Hat:
                                {
                                    // Hats and d-pads exist only on Joystick controllers.
                                    if (!(OwnerController is Joystick))
                                    {
                                        break;
                                    }

                                    index = -1;
                                    Joystick js = (OwnerController as Joystick);
                                    for(int i = 0; i < js.hatCount; i++)
                                    {
                                        if (js.Hats[i].id == elementIdentifierId)
                                        {
                                            index = i;
                                            break;
                                        }
                                    }
                                    found = index >= 0;
                                }
                                break;

                                case CompoundControllerElementType.DirectionalPad:
                                {
                                    if (!(OwnerController is Joystick))
                                    {
                                        break;
                                    }

                                    index = -1;
                                    Joystick js = (OwnerController as Joystick);
                                    for(int i = 0; i < js.directionalPadCount; i++)
                                    {
                                        if (js.DirectionalPads[i].id == elementIdentifierId)
                                        {
                                            index = i;
                                            break;
                                        }
                                    }
                                    found = index >= 0;
                                }
                                break;
                            }
                        }
                        break;
                    }

                    if (found) {
                        // The elementType passed is the outer type, so every compound element
                        // reaches the mapper as CompoundElement with its per-kind index.
                        return _elementMapper.TryGetElementIdentifier(elementType, index, out elementIdentifier, out elementIndex);
                    }
                }
            }
            elementIdentifier = RWControllerElementIdentifier.None;
            elementIndex = 0;
            return false;
        }
    }

    [CustomObfuscation(rename = false)]
    internal class GCControllerGenericExtension : GCControllerExtension
    {
        /// <summary>
        /// Same cast as Updater in the base class; it relies on the source being the
        /// ExtensionSource built in the constructor.
        /// </summary>
        private ExtensionUpdater GenericUpdater {
            get {
                return (GetSource() as ExtensionSource).Source;
            }
        }

        /// <summary>
        /// Wraps the raw updater in an ExtensionSource, which throws if it is null.
        /// </summary>
        internal GCControllerGenericExtension(ExtensionUpdater source) : base(new ExtensionSource(source)) { }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        protected GCControllerGenericExtension(GCControllerGenericExtension other) : base(other) {}

        /// <summary>
        /// Has no per-frame work; state flows in through ProcessFrame instead.
        /// </summary>
        internal override void UpdateData(UpdateLoopType updateType) {}

        internal override void SourceUpdated(IControllerExtensionSource source) { }

        /// <summary>
        /// Uses the copy constructor, so the clone shares the updater source and element mapper.
        /// </summary>
        internal override Controller.Extension Clone() {
            return new GCControllerGenericExtension(this);
        }
    }

    /// <summary>
    /// DualShock 4 extension: the members forward to the backend, which also receives the
    /// device's element events through the base class.
    /// </summary>
    internal class GCControllerDualShock4Extension : GCControllerExtension, IDualShock4Extension
    {
        internal DualShock4Backend Backend {
            get {
                return (DualShock4Backend)(GetSource() as ExtensionSource).Source;
            }
        }

        internal GCControllerDualShock4Extension(DualShock4Backend source) : base(new ExtensionSource(source)) { }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        protected GCControllerDualShock4Extension(GCControllerDualShock4Extension other) : base(other) {}

        /// <summary>
        /// Selects the backend's per-loop orientation tracker.
        /// </summary>
        internal override void UpdateData(UpdateLoopType updateType) { Backend.SetUpdateLoop(updateType); }

        internal override void SourceUpdated(IControllerExtensionSource source) { }

        internal override Controller.Extension Clone() {
            return new GCControllerDualShock4Extension(this);
        }

        public Vector3 GetAccelerometerValue() { return Backend.GetAccelerometerValue(); }
        public Vector3 GetGyroscopeValue() { return Backend.GetGyroscopeValue(); }
        public Quaternion GetOrientation() { return Backend.GetOrientation(); }
        public void SetLightColor(Color color) { Backend.SetLightColor(color); }
        public int touchCount { get { return Backend.touchCount; } }
        public bool IsTouching(int index) { return Backend.IsTouching(index); }
        public int GetTouchId(int index) { return Backend.GetTouchId(index); }
        public bool GetTouchPosition(int index, out Vector2 position) { return Backend.GetTouchPosition(index, out position); }
    }

    /// <summary>
    /// DualSense extension: the DualShock 4 members plus the adaptive triggers.
    /// </summary>
    internal class GCControllerDualSenseExtension : GCControllerDualShock4Extension, IDualSenseExtension
    {
        internal GCControllerDualSenseExtension(DualSenseBackend source) : base(source) { }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        protected GCControllerDualSenseExtension(GCControllerDualSenseExtension other) : base(other) {}

        internal override Controller.Extension Clone() {
            return new GCControllerDualSenseExtension(this);
        }

        public bool SetTriggerEffect(DualSenseTriggerType trigger, IDualSenseTriggerEffect effect) { return ((DualSenseBackend)Backend).SetTriggerEffect(trigger, effect); }
        public DualSenseTriggerEffectStates GetTriggerEffectStates() { return ((DualSenseBackend)Backend).GetTriggerEffectStates(); }
    }
}
