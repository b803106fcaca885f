// Stand-in for the enumerations of Excel's interop assembly (Microsoft.Office.Interop.Excel):
// only the members the add-in uses. xlHidden is 0 and the value filter types form one range,
// as the add-in's code relies on.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlCmdType { xlCmdCube = 1 }

    public enum XlConnectionType { xlConnectionTypeOLEDB = 1 }

    public enum XlMousePointer { xlDefault = -4143, xlWait = 2 }

    public enum XlPivotFieldOrientation { xlHidden = 0, xlRowField = 1, xlColumnField = 2, xlPageField = 3, xlDataField = 4 }

    public enum XlPivotFilterType { xlTopCount = 1, xlValueIsNotBetween = 14, xlCaptionDoesNotEqual = 16 }

    public enum XlPivotTableSourceType { xlExternal = 2 }

    public enum XlPivotTableVersionList { xlPivotTableVersion15 = 5 }
}
