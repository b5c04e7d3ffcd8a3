// Stands in for Autodesk's Revit API (RevitAPI.dll): enumerations.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// This enumeration, like the others here, holds only a few of the members Revit defines.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_CableTray = -2008130,
        OST_CableTrayFitting = -2008126,
        OST_CommunicationDevices = -2008081,
        OST_Conduit = -2008132,
        OST_ConduitFitting = -2008128,
        OST_ConduitTags = -2008134,
        OST_DataDevices = -2008083,
        OST_Doors = -2000023,
        OST_DuctCurves = -2008000,
        OST_ElectricalCircuit = -2008037,
        OST_ElectricalDevices = -2008262,
        OST_ElectricalEquipment = -2001040,
        OST_ElectricalFixtures = -2001060,
        OST_FabricationContainmentTags = -2008210,
        OST_FabricationHangerTags = -2008204,
        OST_FireAlarmDevices = -2008085,
        OST_GenericAnnotation = -2000150,
        OST_GenericModel = -2000151,
        OST_LightingDevices = -2008087,
        OST_LightingFixtures = -2001120,
        OST_MEPSpaces = -2003600,
        OST_NurseCallDevices = -2008077,
        OST_PipeCurves = -2008044,
        OST_Rooms = -2000160,
        OST_SecurityDevices = -2008079,
        OST_SwitchSystem = -2008099,
        OST_TelephoneDevices = -2008075,
        OST_Windows = -2000014,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        CURVE_ELEM_LENGTH = -1004005,
        ELEC_POLECONFIG_PARAM = -1140050,
        ELEM_PARAM_CONTROLLED_ID = -1002118,
        FAMILY_LEVEL_PARAM = -1001352,
        FAMILY_SWITCH_ID_NUMBER = -1140150,
        INSTANCE_ELEVATION_PARAM = -1001364,
        INSTANCE_FREE_HOST_OFFSET_PARAM = -1001369,
        INSTANCE_REFERENCE_LEVEL_PARAM = -1001363,
        RBS_CABLETRAY_HEIGHT_PARAM = -1140157,
        RBS_CABLETRAY_WIDTH_PARAM = -1140156,
        RBS_CALCULATED_SIZE = -1140220,
        RBS_CONDUIT_DIAMETER_PARAM = -1140166,
        RBS_CURVE_HEIGHT_PARAM = -1114133,
        RBS_CURVE_WIDTH_PARAM = -1114132,
        RBS_DUCT_SYSTEM_TYPE_PARAM = -1140325,
        RBS_ELECTRICAL_DATA = -1140302,
        RBS_ELEC_APPARENT_LOAD = -1140004,
        RBS_ELEC_CIRCUIT_COMMENTS_PARAM = -1140230,
        RBS_ELEC_APPARENT_LOAD_PHASEA = -1140215,
        RBS_ELEC_APPARENT_LOAD_PHASEB = -1140216,
        RBS_ELEC_APPARENT_LOAD_PHASEC = -1140217,
        RBS_ELEC_CIRCUIT_NAME = -1140103,
        RBS_ELEC_CIRCUIT_NUMBER = -1140102,
        RBS_ELEC_CIRCUIT_NOTES = -1140232,
        RBS_ELEC_CIRCUIT_NOTES_PARAM = -1140231,
        RBS_ELEC_CIRCUIT_PANEL_PARAM = -1140101,
        RBS_ELEC_CIRCUIT_RATING_PARAM = -1140112,
        RBS_ELEC_LOAD_SWITCH_ID = -1140233,
        RBS_ELEC_NOTES_PARAM = -1140234,
        RBS_ELEC_NUMBER_OF_POLES = -1140003,
        RBS_ELEC_PANEL_NAME = -1140400,
        RBS_ELEC_PANEL_TOTALLOAD_PARAM = -1140440,
        RBS_ELEC_POWER_FACTOR = -1140016,
        RBS_ELEC_POWER_FACTOR_STATE = -1140017,
        RBS_ELEC_SWITCH_ID_PARAM = -1140151,
        RBS_ELEC_TRUE_LOAD = -1140015,
        RBS_PIPE_DIAMETER_PARAM = -1140258,
        RBS_PIPING_SYSTEM_TYPE_PARAM = -1140317,
        RBS_START_LEVEL_PARAM = -1140209,
        ROOM_AREA = -1006902,
        ROOM_NAME = -1006901,
        ROOM_NUMBER = -1006900,
        ROOM_PERIMETER = -1006903,
        ROOM_VOLUME = -1006904,
        SCHEDULE_LEVEL_PARAM = -1002063,
        SYMBOL_FAMILY_NAME_PARAM = -1002002,
        TEXT_SIZE = -1005509,
    }

    public enum StorageType
    {
        None = 0,
        Integer = 1,
        Double = 2,
        String = 3,
        ElementId = 4,
    }

    public enum TransactionStatus
    {
        Uninitialized = 0,
        Started = 1,
        RolledBack = 2,
        Committed = 3,
        Pending = 4,
        Error = 5,
        Proceed = 6,
    }

    public enum Domain
    {
        DomainUndefined = 0,
        DomainHvac = 1,
        DomainElectrical = 2,
        DomainPiping = 3,
        DomainCableTrayConduit = 4,
    }

    public enum ConnectorType
    {
        Invalid = 0,
        End = 1,
        Curve = 2,
        Physical = 19,
        Logical = 128,
    }

    public enum ConnectorProfileType
    {
        Invalid = -1,
        Round = 0,
        Rectangular = 1,
        Oval = 2,
    }

    public enum FailureProcessingResult
    {
        Continue = 0,
        ProceedWithRollBack = 1,
        ProceedWithCommit = 2,
        WaitForUserInput = 3,
    }

    public enum FailureSeverity
    {
        None = 0,
        Warning = 1,
        Error = 2,
        DocumentCorruption = 3,
    }

    public enum LeaderEndCondition
    {
        Attached = 0,
        Free = 1,
    }

    public enum TagMode
    {
        TM_ADDBY_CATEGORY = 0,
        TM_ADDBY_MULTICATEGORY = 2,
    }

    public enum TagOrientation
    {
        Horizontal = 0,
        Vertical = 1,
    }

    public enum SectionType
    {
        None = -1,
        Header = 0,
        Body = 1,
        Summary = 2,
        Footer = 3,
    }

    /// <summary>
    /// Revit also offers other filter kinds, such as NotEqual and GreaterThan, which this stub
    /// lacks.
    /// </summary>
    public enum ScheduleFilterType
    {
        Equal = 2,
    }

    public enum SpatialElementBoundaryLocation
    {
        Finish = 0,
        Center = 1,
    }

    public enum ViewFamily
    {
        Invalid = 0,
        FloorPlan = 109,
        Drafting = 111,
        Schedule = 115,
    }
}

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// Revit also has Beam, Brace, Column, Footing and UnknownFraming, which this stub lacks.
    /// </summary>
    public enum StructuralType
    {
        NonStructural = 0,
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public enum CircuitLoadCalculationMethod
    {
        SumTrueLoadAndReactiveLoad = 0,
        SumApparentLoad = 1,
    }

    public enum CircuitType
    {
        Circuit = 0,
        Spare = 1,
        Space = 2,
        Reserved = 3,
    }

    public enum ElectricalSystemType
    {
        UndefinedSystemType = 0,
        PowerCircuit = 5,
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel
    {
        Public = 1,
        Vendor = 2,
        Application = 3,
    }
}
