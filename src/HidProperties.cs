/// <summary>
/// Holds the string keys for device-level and element-level properties, a set of transport name
/// strings, and integer enums for element collection types, element flags, open and queue options,
/// element types and report types. Most keys have a static property that builds a CFKeyResolver
/// from the matching constant on first read and caches it in a static field. That property builds a
/// new one on a later read once the cached resolver reports IsDisposed. The resolver fields are the
/// only shared state, and each getter reads and possibly writes just its own field, so getters can
/// be called in any order and need no setup. The transport values and the element range and
/// calibration keys have no resolver and exist only as constant strings.
/// </summary>
internal static class HidProperties {
    /// <summary>
    /// Device-level keys. Each one from here to HidPowerOnDelayNsKey has a cache field below and a
    /// getter that passes the string unchanged to the CFKeyResolver constructor. A key's text,
    /// including the hyphen in BuiltInKey and the underscores in AltHandlerIdKey, is therefore
    /// exactly what its resolver is built from. Being const, these values are compiled into each
    /// use site rather than read at run time.
    /// </summary>
    public const string DeviceClassKey = "IOHIDDevice";
    public const string TransportKey = "Transport";
    public const string VendorIdKey = "VendorID";
    public const string VendorIdSourceKey = "VendorIDSource";
    public const string ProductIdKey = "ProductID";
    public const string VersionNumberKey = "VersionNumber";
    public const string ManufacturerKey = "Manufacturer";
    public const string ProductKey = "Product";
    public const string SerialNumberKey = "SerialNumber";
    public const string CountryCodeKey = "CountryCode";
    public const string StandardTypeKey = "StandardType";
    public const string LocationIdKey = "LocationID";
    public const string DeviceUsageKey = "DeviceUsage";
    public const string DeviceUsagePageKey = "DeviceUsagePage";
    public const string DeviceUsagePairsKey = "DeviceUsagePairs";
    public const string PrimaryUsageKey = "PrimaryUsage";
    public const string PrimaryUsagePageKey = "PrimaryUsagePage";
    public const string MaxInputReportSizeKey = "MaxInputReportSize";
    public const string MaxOutputReportSizeKey = "MaxOutputReportSize";
    public const string MaxFeatureReportSizeKey = "MaxFeatureReportSize";
    public const string ReportIntervalKey = "ReportInterval";
    public const string SampleIntervalKey = "SampleInterval";
    public const string ReportDescriptorKey = "ReportDescriptor";
    public const string ResetKey = "Reset";
    public const string KeyboardLanguageKey = "KeyboardLanguage";
    public const string AltHandlerIdKey = "alt_handler_id";
    public const string BuiltInKey = "Built-In";
    public const string DisplayIntegratedKey = "DisplayIntegrated";
    public const string ProductIdMaskKey = "ProductIDMask";
    public const string ProductIdArrayKey = "ProductIDArray";
    public const string HidPowerOnDelayNsKey = "HIDPowerOnDelayNS";
    /// <summary>
    /// Unlike the keys around them, the transport values get no cache field and no getter, so they
    /// are reachable only as plain strings. The ten names are all distinct, so an exact string
    /// comparison against them matches at most one.
    /// </summary>
    public const string UsbTransportValue = "USB";
    public const string BluetoothTransportValue = "Bluetooth";
    public const string BluetoothLowEnergyTransportValue = "BluetoothLowEnergy";
    public const string AidbTransportValue = "AIDB";
    public const string I2cTransportValue = "I2C";
    public const string SpiTransportValue = "SPI";
    public const string SerialTransportValue = "Serial";
    public const string IapTransportValue = "IAP";
    public const string AirPlayTransportValue = "AirPlay";
    public const string SpuTransportValue = "SPU";
    /// <summary>
    /// This is the only device-level cache field marked private, so the DeviceClass getter is the
    /// sole way to read or replace it; the other device-level fields below are public.
    /// </summary>
    private static CFKeyResolver DeviceClassInstance;
    /// <summary>
    /// This field is public, like every device-level field after it, so any code in the assembly
    /// can assign it directly. The getter returns whatever non-null value is stored as long as its
    /// IsDisposed flag is clear, so a resolver assigned here is handed out instead of one built
    /// from TransportKey. Assigning null makes the next getter call build a fresh one.
    /// </summary>
    public static CFKeyResolver TransportInstance;
    public static CFKeyResolver VendorIdInstance;
    public static CFKeyResolver VendorIdSourceInstance;
    public static CFKeyResolver ProductIdInstance;
    public static CFKeyResolver VersionNumberInstance;
    public static CFKeyResolver ManufacturerInstance;
    public static CFKeyResolver ProductInstance;
    public static CFKeyResolver SerialNumberInstance;
    public static CFKeyResolver CountryCodeInstance;
    public static CFKeyResolver StandardTypeInstance;
    public static CFKeyResolver LocationIdInstance;
    public static CFKeyResolver DeviceUsageInstance;
    public static CFKeyResolver DeviceUsagePageInstance;
    public static CFKeyResolver DeviceUsagePairsInstance;
    public static CFKeyResolver PrimaryUsageInstance;
    public static CFKeyResolver PrimaryUsagePageInstance;
    public static CFKeyResolver MaxInputReportSizeInstance;
    public static CFKeyResolver MaxOutputReportSizeInstance;
    public static CFKeyResolver MaxFeatureReportSizeInstance;
    public static CFKeyResolver ReportIntervalInstance;
    public static CFKeyResolver SampleIntervalInstance;
    public static CFKeyResolver ReportDescriptorInstance;
    public static CFKeyResolver ResetInstance;
    public static CFKeyResolver KeyboardLanguageInstance;
    public static CFKeyResolver AltHandlerIdInstance;
    public static CFKeyResolver BuiltInInstance;
    public static CFKeyResolver DisplayIntegratedInstance;
    public static CFKeyResolver ProductIdMaskInstance;
    public static CFKeyResolver ProductIdArrayInstance;
    public static CFKeyResolver HidPowerOnDelayNsInstance;
    /// <summary>
    /// Element-level keys. Each has a private cache field and a getter that follow the same caching
    /// rule as the device-level ones.
    /// </summary>
    public const string ElementsKey = "Elements";
    public const string ElementCookieKey = "ElementCookie";
    public const string TypeKey = "Type";
    public const string CollectionTypeKey = "CollectionType";
    public const string UsageKey = "Usage";
    public const string UsagePageKey = "UsagePage";
    public const string MinKey = "Min";
    public const string MaxKey = "Max";
    public const string ScaledMinKey = "ScaledMin";
    public const string ScaledMaxKey = "ScaledMax";
    public const string SizeKey = "Size";
    public const string ReportSizeKey = "ReportSize";
    public const string ReportCountKey = "ReportCount";
    public const string ReportIdKey = "ReportID";
    public const string IsArrayKey = "IsArray";
    public const string IsRelativeKey = "IsRelative";
    public const string IsWrappingKey = "IsWrapping";
    public const string IsNonLinearKey = "IsNonLinear";
    public const string HasPreferredStateKey = "HasPreferredState";
    public const string HasNullStateKey = "HasNullState";
    public const string FlagsKey = "Flags";
    public const string UnitKey = "Unit";
    public const string UnitExponentKey = "UnitExponent";
    public const string NameKey = "Name";
    public const string ValueLocationKey = "ValueLocation";
    public const string DuplicateIndexKey = "DuplicateIndex";
    public const string ParentCollectionKey = "ParentCollection";
    /// <summary>
    /// These fields are private, unlike most device-level fields, so their getters are the only
    /// readers and writers. Each field holds either null or the instance its own getter last built.
    /// </summary>
    private static CFKeyResolver ElementsInstance;
    private static CFKeyResolver ElementCookieInstance;
    private static CFKeyResolver TypeInstance;
    private static CFKeyResolver CollectionTypeInstance;
    private static CFKeyResolver UsageInstance;
    private static CFKeyResolver UsagePageInstance;
    private static CFKeyResolver MinInstance;
    private static CFKeyResolver MaxInstance;
    private static CFKeyResolver ScaledMinInstance;
    private static CFKeyResolver ScaledMaxInstance;
    private static CFKeyResolver SizeInstance;
    private static CFKeyResolver ReportSizeInstance;
    private static CFKeyResolver ReportCountInstance;
    private static CFKeyResolver ReportIdInstance;
    private static CFKeyResolver IsArrayInstance;
    private static CFKeyResolver IsRelativeInstance;
    private static CFKeyResolver IsWrappingInstance;
    private static CFKeyResolver IsNonLinearInstance;
    private static CFKeyResolver HasPreferredStateInstance;
    private static CFKeyResolver HasNullStateInstance;
    private static CFKeyResolver FlagsInstance;
    private static CFKeyResolver UnitInstance;
    private static CFKeyResolver UnitExponentInstance;
    private static CFKeyResolver NameInstance;
    private static CFKeyResolver ValueLocationInstance;
    private static CFKeyResolver DuplicateIndexInstance;
    private static CFKeyResolver ParentCollectionInstance;
    /// <summary>
    /// These range and calibration keys have no cache field and no getter, so this class offers
    /// them only as strings and keeps no resolver state for them.
    /// </summary>
    public const string ElementCookieMinKey = "ElementCookieMin";
    public const string ElementCookieMaxKey = "ElementCookieMax";
    public const string UsageMinKey = "UsageMin";
    public const string UsageMaxKey = "UsageMax";
    public const string CalibrationMinKey = "CalibrationMin";
    public const string CalibrationMaxKey = "CalibrationMax";
    public const string CalibrationSaturationMinKey = "CalibrationSaturationMin";
    public const string CalibrationSaturationMaxKey = "CalibrationSaturationMax";
    public const string CalibrationDeadZoneMinKey = "CalibrationDeadZoneMin";
    public const string CalibrationDeadZoneMaxKey = "CalibrationDeadZoneMax";
    public const string CalibrationGranularityKey = "CalibrationGranularity";
    /// <summary>
    /// Lifecycle trace: the first read finds the field null and builds a resolver from
    /// DeviceClassKey, and later reads return that same object, so reference comparisons between
    /// those reads hold. Once that object reports IsDisposed, the next read builds a second one,
    /// and the first is no longer referenced from here.
    /// </summary>
    public static CFKeyResolver DeviceClass {
        get {
            // A cached resolver is rebuilt when it is null or when its
            // IsDisposed flag is set, so callers never receive an instance with
            // that flag raised. Every getter below repeats this check; a new key must follow the
            // same pattern or it will hand back a resolver that this one would have replaced.
            if (DeviceClassInstance == null || DeviceClassInstance.IsDisposed) {
                DeviceClassInstance = new CFKeyResolver(DeviceClassKey);
            }
            return DeviceClassInstance;
        }
    }
    public static CFKeyResolver Transport {
        get {
            // The null test must come first: || short-circuits, so IsDisposed is read only on a
            // non-null field. Swapping the two operands would throw NullReferenceException on the
            // very first read.
            if (TransportInstance == null || TransportInstance.IsDisposed) {
                TransportInstance = new CFKeyResolver(TransportKey);
            }
            return TransportInstance;
        }
    }
    public static CFKeyResolver VendorId {
        get {
            if (VendorIdInstance == null || VendorIdInstance.IsDisposed) {
                VendorIdInstance = new CFKeyResolver(VendorIdKey);
            }
            return VendorIdInstance;
        }
    }
    public static CFKeyResolver VendorIdSource {
        get {
            if (VendorIdSourceInstance == null || VendorIdSourceInstance.IsDisposed) {
                VendorIdSourceInstance = new CFKeyResolver(VendorIdSourceKey);
            }
            return VendorIdSourceInstance;
        }
    }
    public static CFKeyResolver ProductId {
        get {
            if (ProductIdInstance == null || ProductIdInstance.IsDisposed) {
                ProductIdInstance = new CFKeyResolver(ProductIdKey);
            }
            return ProductIdInstance;
        }
    }
    public static CFKeyResolver VersionNumber {
        get {
            if (VersionNumberInstance == null || VersionNumberInstance.IsDisposed) {
                VersionNumberInstance = new CFKeyResolver(VersionNumberKey);
            }
            return VersionNumberInstance;
        }
    }
    public static CFKeyResolver Manufacturer {
        get {
            if (ManufacturerInstance == null || ManufacturerInstance.IsDisposed) {
                ManufacturerInstance = new CFKeyResolver(ManufacturerKey);
            }
            return ManufacturerInstance;
        }
    }
    public static CFKeyResolver Product {
        get {
            if (ProductInstance == null || ProductInstance.IsDisposed) {
                ProductInstance = new CFKeyResolver(ProductKey);
            }
            return ProductInstance;
        }
    }
    public static CFKeyResolver SerialNumber {
        get {
            if (SerialNumberInstance == null || SerialNumberInstance.IsDisposed) {
                SerialNumberInstance = new CFKeyResolver(SerialNumberKey);
            }
            return SerialNumberInstance;
        }
    }
    public static CFKeyResolver CountryCode {
        get {
            if (CountryCodeInstance == null || CountryCodeInstance.IsDisposed) {
                CountryCodeInstance = new CFKeyResolver(CountryCodeKey);
            }
            return CountryCodeInstance;
        }
    }
    public static CFKeyResolver StandardType {
        get {
            if (StandardTypeInstance == null || StandardTypeInstance.IsDisposed) {
                StandardTypeInstance = new CFKeyResolver(StandardTypeKey);
            }
            return StandardTypeInstance;
        }
    }
    public static CFKeyResolver LocationId {
        get {
            if (LocationIdInstance == null || LocationIdInstance.IsDisposed) {
                LocationIdInstance = new CFKeyResolver(LocationIdKey);
            }
            return LocationIdInstance;
        }
    }
    public static CFKeyResolver DeviceUsage {
        get {
            if (DeviceUsageInstance == null || DeviceUsageInstance.IsDisposed) {
                DeviceUsageInstance = new CFKeyResolver(DeviceUsageKey);
            }
            return DeviceUsageInstance;
        }
    }
    public static CFKeyResolver DeviceUsagePage {
        get {
            if (DeviceUsagePageInstance == null || DeviceUsagePageInstance.IsDisposed) {
                DeviceUsagePageInstance = new CFKeyResolver(DeviceUsagePageKey);
            }
            return DeviceUsagePageInstance;
        }
    }
    public static CFKeyResolver DeviceUsagePairs {
        get {
            if (DeviceUsagePairsInstance == null || DeviceUsagePairsInstance.IsDisposed) {
                DeviceUsagePairsInstance = new CFKeyResolver(DeviceUsagePairsKey);
            }
            return DeviceUsagePairsInstance;
        }
    }
    public static CFKeyResolver PrimaryUsage {
        get {
            if (PrimaryUsageInstance == null || PrimaryUsageInstance.IsDisposed) {
                PrimaryUsageInstance = new CFKeyResolver(PrimaryUsageKey);
            }
            return PrimaryUsageInstance;
        }
    }
    public static CFKeyResolver PrimaryUsagePage {
        get {
            if (PrimaryUsagePageInstance == null || PrimaryUsagePageInstance.IsDisposed) {
                PrimaryUsagePageInstance = new CFKeyResolver(PrimaryUsagePageKey);
            }
            return PrimaryUsagePageInstance;
        }
    }
    /// <summary>
    /// The three report size getters are independent because each checks only its own field. A
    /// disposed input-size resolver is rebuilt without the output or feature resolvers being
    /// touched.
    /// </summary>
    public static CFKeyResolver MaxInputReportSize {
        get {
            if (MaxInputReportSizeInstance == null || MaxInputReportSizeInstance.IsDisposed) {
                MaxInputReportSizeInstance = new CFKeyResolver(MaxInputReportSizeKey);
            }
            return MaxInputReportSizeInstance;
        }
    }
    public static CFKeyResolver MaxOutputReportSize {
        get {
            if (MaxOutputReportSizeInstance == null || MaxOutputReportSizeInstance.IsDisposed) {
                MaxOutputReportSizeInstance = new CFKeyResolver(MaxOutputReportSizeKey);
            }
            return MaxOutputReportSizeInstance;
        }
    }
    public static CFKeyResolver MaxFeatureReportSize {
        get {
            if (MaxFeatureReportSizeInstance == null || MaxFeatureReportSizeInstance.IsDisposed) {
                MaxFeatureReportSizeInstance = new CFKeyResolver(MaxFeatureReportSizeKey);
            }
            return MaxFeatureReportSizeInstance;
        }
    }
    public static CFKeyResolver ReportInterval {
        get {
            if (ReportIntervalInstance == null || ReportIntervalInstance.IsDisposed) {
                ReportIntervalInstance = new CFKeyResolver(ReportIntervalKey);
            }
            return ReportIntervalInstance;
        }
    }
    public static CFKeyResolver SampleInterval {
        get {
            if (SampleIntervalInstance == null || SampleIntervalInstance.IsDisposed) {
                SampleIntervalInstance = new CFKeyResolver(SampleIntervalKey);
            }
            return SampleIntervalInstance;
        }
    }
    public static CFKeyResolver ReportDescriptor {
        get {
            if (ReportDescriptorInstance == null || ReportDescriptorInstance.IsDisposed) {
                ReportDescriptorInstance = new CFKeyResolver(ReportDescriptorKey);
            }
            return ReportDescriptorInstance;
        }
    }
    /// <summary>
    /// Reading this property does nothing beyond the null and IsDisposed check and at most one
    /// construction; it returns a resolver and has no other effect here.
    /// </summary>
    public static CFKeyResolver Reset {
        get {
            if (ResetInstance == null || ResetInstance.IsDisposed) {
                ResetInstance = new CFKeyResolver(ResetKey);
            }
            return ResetInstance;
        }
    }
    public static CFKeyResolver KeyboardLanguage {
        get {
            if (KeyboardLanguageInstance == null || KeyboardLanguageInstance.IsDisposed) {
                KeyboardLanguageInstance = new CFKeyResolver(KeyboardLanguageKey);
            }
            return KeyboardLanguageInstance;
        }
    }
    public static CFKeyResolver AltHandlerId {
        get {
            if (AltHandlerIdInstance == null || AltHandlerIdInstance.IsDisposed) {
                AltHandlerIdInstance = new CFKeyResolver(AltHandlerIdKey);
            }
            return AltHandlerIdInstance;
        }
    }
    public static CFKeyResolver BuiltIn {
        get {
            if (BuiltInInstance == null || BuiltInInstance.IsDisposed) {
                BuiltInInstance = new CFKeyResolver(BuiltInKey);
            }
            return BuiltInInstance;
        }
    }
    public static CFKeyResolver DisplayIntegrated {
        get {
            if (DisplayIntegratedInstance == null || DisplayIntegratedInstance.IsDisposed) {
                DisplayIntegratedInstance = new CFKeyResolver(DisplayIntegratedKey);
            }
            return DisplayIntegratedInstance;
        }
    }
    public static CFKeyResolver ProductIdMask {
        get {
            if (ProductIdMaskInstance == null || ProductIdMaskInstance.IsDisposed) {
                ProductIdMaskInstance = new CFKeyResolver(ProductIdMaskKey);
            }
            return ProductIdMaskInstance;
        }
    }
    public static CFKeyResolver ProductIdArray {
        get {
            if (ProductIdArrayInstance == null || ProductIdArrayInstance.IsDisposed) {
                ProductIdArrayInstance = new CFKeyResolver(ProductIdArrayKey);
            }
            return ProductIdArrayInstance;
        }
    }
    public static CFKeyResolver HidPowerOnDelayNs {
        get {
            if (HidPowerOnDelayNsInstance == null || HidPowerOnDelayNsInstance.IsDisposed) {
                HidPowerOnDelayNsInstance = new CFKeyResolver(HidPowerOnDelayNsKey);
            }
            return HidPowerOnDelayNsInstance;
        }
    }
    /// <summary>
    /// This is the first of the element-level getters. It repeats the device-level caching rule
    /// exactly, but because its field is private, the value it returns is always one this class
    /// constructed.
    /// </summary>
    public static CFKeyResolver Elements {
        get {
            if (ElementsInstance == null || ElementsInstance.IsDisposed) {
                ElementsInstance = new CFKeyResolver(ElementsKey);
            }
            return ElementsInstance;
        }
    }
    public static CFKeyResolver ElementCookie {
        get {
            if (ElementCookieInstance == null || ElementCookieInstance.IsDisposed) {
                ElementCookieInstance = new CFKeyResolver(ElementCookieKey);
            }
            return ElementCookieInstance;
        }
    }
    /// <summary>
    /// In expression context inside this class, the simple name Type binds to this property rather
    /// than to System.Type, because class members are found before imported types. A static call
    /// such as Type.GetType written here needs the full System.Type name.
    /// </summary>
    public static CFKeyResolver Type {
        get {
            if (TypeInstance == null || TypeInstance.IsDisposed) {
                TypeInstance = new CFKeyResolver(TypeKey);
            }
            return TypeInstance;
        }
    }
    public static CFKeyResolver CollectionType {
        get {
            if (CollectionTypeInstance == null || CollectionTypeInstance.IsDisposed) {
                CollectionTypeInstance = new CFKeyResolver(CollectionTypeKey);
            }
            return CollectionTypeInstance;
        }
    }
    public static CFKeyResolver Usage {
        get {
            if (UsageInstance == null || UsageInstance.IsDisposed) {
                UsageInstance = new CFKeyResolver(UsageKey);
            }
            return UsageInstance;
        }
    }
    public static CFKeyResolver UsagePage {
        get {
            if (UsagePageInstance == null || UsagePageInstance.IsDisposed) {
                UsagePageInstance = new CFKeyResolver(UsagePageKey);
            }
            return UsagePageInstance;
        }
    }
    /// <summary>
    /// Min and Max, and ScaledMin and ScaledMax, come in pairs but are cached independently.
    /// Reading Min never creates the Max resolver, so one member of a pair can be built while the
    /// other is still null.
    /// </summary>
    public static CFKeyResolver Min {
        get {
            if (MinInstance == null || MinInstance.IsDisposed) {
                MinInstance = new CFKeyResolver(MinKey);
            }
            return MinInstance;
        }
    }
    public static CFKeyResolver Max {
        get {
            if (MaxInstance == null || MaxInstance.IsDisposed) {
                MaxInstance = new CFKeyResolver(MaxKey);
            }
            return MaxInstance;
        }
    }
    public static CFKeyResolver ScaledMin {
        get {
            if (ScaledMinInstance == null || ScaledMinInstance.IsDisposed) {
                ScaledMinInstance = new CFKeyResolver(ScaledMinKey);
            }
            return ScaledMinInstance;
        }
    }
    public static CFKeyResolver ScaledMax {
        get {
            if (ScaledMaxInstance == null || ScaledMaxInstance.IsDisposed) {
                ScaledMaxInstance = new CFKeyResolver(ScaledMaxKey);
            }
            return ScaledMaxInstance;
        }
    }
    /// <summary>
    /// Size, ReportSize and ReportCount are three distinct key strings with three separate
    /// resolvers. Reading the wrong getter yields a resolver for a different key, not an error.
    /// </summary>
    public static CFKeyResolver Size {
        get {
            if (SizeInstance == null || SizeInstance.IsDisposed) {
                SizeInstance = new CFKeyResolver(SizeKey);
            }
            return SizeInstance;
        }
    }
    public static CFKeyResolver ReportSize {
        get {
            if (ReportSizeInstance == null || ReportSizeInstance.IsDisposed) {
                ReportSizeInstance = new CFKeyResolver(ReportSizeKey);
            }
            return ReportSizeInstance;
        }
    }
    public static CFKeyResolver ReportCount {
        get {
            if (ReportCountInstance == null || ReportCountInstance.IsDisposed) {
                ReportCountInstance = new CFKeyResolver(ReportCountKey);
            }
            return ReportCountInstance;
        }
    }
    public static CFKeyResolver ReportId {
        get {
            if (ReportIdInstance == null || ReportIdInstance.IsDisposed) {
                ReportIdInstance = new CFKeyResolver(ReportIdKey);
            }
            return ReportIdInstance;
        }
    }
    public static CFKeyResolver IsArray {
        get {
            if (IsArrayInstance == null || IsArrayInstance.IsDisposed) {
                IsArrayInstance = new CFKeyResolver(IsArrayKey);
            }
            return IsArrayInstance;
        }
    }
    public static CFKeyResolver IsRelative {
        get {
            if (IsRelativeInstance == null || IsRelativeInstance.IsDisposed) {
                IsRelativeInstance = new CFKeyResolver(IsRelativeKey);
            }
            return IsRelativeInstance;
        }
    }
    public static CFKeyResolver IsWrapping {
        get {
            if (IsWrappingInstance == null || IsWrappingInstance.IsDisposed) {
                IsWrappingInstance = new CFKeyResolver(IsWrappingKey);
            }
            return IsWrappingInstance;
        }
    }
    public static CFKeyResolver IsNonLinear {
        get {
            if (IsNonLinearInstance == null || IsNonLinearInstance.IsDisposed) {
                IsNonLinearInstance = new CFKeyResolver(IsNonLinearKey);
            }
            return IsNonLinearInstance;
        }
    }
    public static CFKeyResolver HasPreferredState {
        get {
            if (HasPreferredStateInstance == null || HasPreferredStateInstance.IsDisposed) {
                HasPreferredStateInstance = new CFKeyResolver(HasPreferredStateKey);
            }
            return HasPreferredStateInstance;
        }
    }
    public static CFKeyResolver HasNullState {
        get {
            if (HasNullStateInstance == null || HasNullStateInstance.IsDisposed) {
                HasNullStateInstance = new CFKeyResolver(HasNullStateKey);
            }
            return HasNullStateInstance;
        }
    }
    /// <summary>
    /// This resolver is unrelated in code to the ElementFlags enum below; nothing in this class
    /// applies those masks to any value.
    /// </summary>
    public static CFKeyResolver Flags {
        get {
            if (FlagsInstance == null || FlagsInstance.IsDisposed) {
                FlagsInstance = new CFKeyResolver(FlagsKey);
            }
            return FlagsInstance;
        }
    }
    public static CFKeyResolver Unit {
        get {
            if (UnitInstance == null || UnitInstance.IsDisposed) {
                UnitInstance = new CFKeyResolver(UnitKey);
            }
            return UnitInstance;
        }
    }
    public static CFKeyResolver UnitExponent {
        get {
            if (UnitExponentInstance == null || UnitExponentInstance.IsDisposed) {
                UnitExponentInstance = new CFKeyResolver(UnitExponentKey);
            }
            return UnitExponentInstance;
        }
    }
    public static CFKeyResolver Name {
        get {
            if (NameInstance == null || NameInstance.IsDisposed) {
                NameInstance = new CFKeyResolver(NameKey);
            }
            return NameInstance;
        }
    }
    public static CFKeyResolver ValueLocation {
        get {
            if (ValueLocationInstance == null || ValueLocationInstance.IsDisposed) {
                ValueLocationInstance = new CFKeyResolver(ValueLocationKey);
            }
            return ValueLocationInstance;
        }
    }
    public static CFKeyResolver DuplicateIndex {
        get {
            if (DuplicateIndexInstance == null || DuplicateIndexInstance.IsDisposed) {
                DuplicateIndexInstance = new CFKeyResolver(DuplicateIndexKey);
            }
            return DuplicateIndexInstance;
        }
    }
    /// <summary>
    /// This is the last cached getter. Its field, like the other element-level ones, is set nowhere
    /// except inside this getter.
    /// </summary>
    public static CFKeyResolver ParentCollection {
        get {
            if (ParentCollectionInstance == null || ParentCollectionInstance.IsDisposed) {
                ParentCollectionInstance = new CFKeyResolver(ParentCollectionKey);
            }
            return ParentCollectionInstance;
        }
    }
    /// <summary>
    /// Collection kinds are numbered 0 to 6 with no gaps, so a raw int is a defined member exactly
    /// when it lies in that range. For example, 3 maps to kIOHIDElementCollectionTypeReport and 7
    /// is undefined. Casting an undefined int still succeeds in C# and yields an unnamed value, so
    /// any range check has to be written explicitly.
    /// </summary>
    public enum ElementCollectionType : int {
        kIOHIDElementCollectionTypePhysical = 0,
        kIOHIDElementCollectionTypeApplication = 1,
        kIOHIDElementCollectionTypeLogical = 2,
        kIOHIDElementCollectionTypeReport = 3,
        kIOHIDElementCollectionTypeNamedArray = 4,
        kIOHIDElementCollectionTypeUsageSwitch = 5,
        kIOHIDElementCollectionTypeUsageModifier = 6,
    }
    /// <summary>
    /// Each member is a distinct single bit from 1 up to 256, so values combine with bitwise OR and
    /// are tested with AND. A value of 6 has the Variable (2) and Relative (4) bits set and the
    /// Constant (1) bit clear, since 6 &amp; 1 is 0. The enum carries no [Flags] attribute, so
    /// ToString on a combined value such as 6 prints the number rather than member names.
    /// </summary>
    public enum ElementFlags : int {
        kIOHIDElementFlagsConstantMask = 1,
        kIOHIDElementFlagsVariableMask = 2,
        kIOHIDElementFlagsRelativeMask = 4,
        kIOHIDElementFlagsWrapMask = 8,
        kIOHIDElementFlagsNonLinearMask = 16,
        kIOHIDElementFlagsNoPreferredMask = 32,
        kIOHIDElementFlagsNullStateMask = 64,
        kIOHIDElementFlagsVolativeMask = 128,
        kIOHIDElementFlagsBufferedByteMask = 256,
    }
    /// <summary>
    /// Zero is None, so default(OptionsType) and an unset field of this type both mean no options;
    /// only the value 1 has another name.
    /// </summary>
    public enum OptionsType : int {
        kIOHIDOptionsTypeNone = 0,
        kIOHIDOptionsTypeSeizeDevice = 1,
    }
    /// <summary>
    /// This enum has the same shape as OptionsType, with zero as None and 1 as the single named
    /// option. The two share numeric values but are separate types, so converting between them
    /// takes an explicit cast.
    /// </summary>
    public enum QueueOptionsType : int {
        kIOHIDQueueOptionsTypeNone = 0,
        kIOHIDQueueOptionsTypeEnqueueAll = 1,
    }
    /// <summary>
    /// The values are not contiguous: the input kinds fill 1 to 4, and the other three members sit
    /// at 129, 257 and 513. So Enum.IsDefined(typeof(ElementType), 5) is false, and among defined
    /// values a test of value &lt;= 4 picks out exactly the input kinds. Zero is not a member, so
    /// default(ElementType) is an unnamed value.
    /// </summary>
    public enum ElementType : int {
        kIOHIDElementTypeInput_Misc = 1,
        kIOHIDElementTypeInput_Button = 2,
        kIOHIDElementTypeInput_Axis = 3,
        kIOHIDElementTypeInput_ScanCodes = 4,
        kIOHIDElementTypeOutput = 129,
        kIOHIDElementTypeFeature = 257,
        kIOHIDElementTypeCollection = 513,
    }
    /// <summary>
    /// Report kinds run from 0 to 2, followed by a count member equal to the number of kinds before
    /// it. A loop from 0 while i &lt; (int)kIOHIDReportTypeCount visits Input, Output and Feature
    /// once each, and an array sized by it has one slot per kind.
    /// </summary>
    public enum HidDeviceInfo : int {
        kIOHIDReportTypeInput = 0,
        kIOHIDReportTypeOutput = 1,
        kIOHIDReportTypeFeature = 2,
        kIOHIDReportTypeCount = 3,
    }
}
