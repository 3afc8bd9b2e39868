/*
 * Declares managed COM views of ADO command objects, plus the enums their calls take, so .NET code
 * can build and run parameterized commands through COM. Command15, Command25 and _Command form one
 * inheritance chain, and _Command adds the connection, text, type, Execute and CreateParameter
 * members. Parameters exposes Append for the parameter objects a caller builds. The TypeIdentifier
 * marks let the runtime treat these as equivalent to same-identity types in other assemblies,
 * matched by GUID for interfaces and by scope and name for enums.
 */
namespace ADODB
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The GUID is the COM interface identity the runtime queries for on the real object, so it
    /// must not change.
    /// </summary>
    [ComImport]
    [Guid("00001508-0000-0010-8000-00AA006D2EA4")]
    [TypeIdentifier]
    [DefaultMember("Parameters")]
    public interface Command15 : _ADO
    {
        [DispId(0)]
        Parameters Parameters {
            // DispId 0 matches DefaultMember, so late-bound callers reach Parameters as the
            // default member without naming it.
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0)][return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [ComImport]
    [Guid("0000154E-0000-0010-8000-00AA006D2EA4")]
    [TypeIdentifier]
    [DefaultMember("Parameters")]
    public interface Command25 : Command15
    {
        /// <summary>
        /// Redeclared with new because the runtime builds each ComImport interface's vtable only
        /// from the members that interface itself declares.
        /// </summary>
        [DispId(0)]
        new Parameters Parameters {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0)][return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [TypeIdentifier("b691e011-1797-432e-907a-4d8c69339129", "ADODB.CommandTypeEnum"), Guid("0000052E-0000-0010-8000-00AA006D2EA4")]
    public enum CommandTypeEnum
    {
        /// <summary>
        /// adCmdFile and adCmdTableDirect are single bits, 0x100 and 0x200, clear of the low values
        /// 1 to 8.
        /// </summary>
        adCmdFile = 0x100,
        adCmdStoredProc = 4,
        adCmdTable = 2,
        adCmdTableDirect = 0x200,
        adCmdText = 1,
        adCmdUnknown = 8,
        /// <summary>
        /// -1 is the same value _Command.Execute uses as its default Options.
        /// </summary>
        adCmdUnspecified = -1
    }

    [TypeIdentifier("b691e011-1797-432e-907a-4d8c69339129", "ADODB.DataTypeEnum"), Guid("0000051F-0000-0010-8000-00AA006D2EA4")]
    public enum DataTypeEnum
    {
        /// <summary>
        /// 0x2000 shares no bit with any other value here, the largest of which is 0xcd.
        /// </summary>
        adArray = 0x2000,
        adBigInt = 20,
        adBinary = 0x80,
        adBoolean = 11,
        adBSTR = 8,
        adChapter = 0x88,
        adChar = 0x81,
        adCurrency = 6,
        adDate = 7,
        adDBDate = 0x85,
        adDBTime = 0x86,
        adDBTimeStamp = 0x87,
        adDecimal = 14,
        adDouble = 5,
        adEmpty = 0,
        adError = 10,
        adFileTime = 0x40,
        adGUID = 0x48,
        adIDispatch = 9,
        adInteger = 3,
        adIUnknown = 13,
        adLongVarBinary = 0xcd,
        adLongVarChar = 0xc9,
        adLongVarWChar = 0xcb,
        adNumeric = 0x83,
        adPropVariant = 0x8a,
        adSingle = 4,
        adSmallInt = 2,
        adTinyInt = 0x10,
        adUnsignedBigInt = 0x15,
        adUnsignedInt = 0x13,
        adUnsignedSmallInt = 0x12,
        adUnsignedTinyInt = 0x11,
        adUserDefined = 0x84,
        adVarBinary = 0xcc,
        adVarChar = 200,
        adVariant = 12,
        adVarNumeric = 0x8b,
        adVarWChar = 0xca,
        adWChar = 130
    }

    [TypeIdentifier("b691e011-1797-432e-907a-4d8c69339129", "ADODB.ParameterDirectionEnum"), Guid("0000052C-0000-0010-8000-00AA006D2EA4")]
    public enum ParameterDirectionEnum
    {
        adParamInput = 1,
        /// <summary>
        /// 3 is the bitwise OR of input (1) and output (2).
        /// </summary>
        adParamInputOutput = 3,
        adParamOutput = 2,
        adParamReturnValue = 4,
        adParamUnknown = 0
    }

    [ComImport]
    [Guid("0000150D-0000-0010-8000-00AA006D2EA4")]
    [TypeIdentifier]
    [DefaultMember("Item")]
    public interface Parameters : _DynaCollection
    {
        /// <summary>
        /// The argument is marshaled as an IDispatch pointer, so the object passed has to expose
        /// IDispatch.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60030000)]
        void Append([In, MarshalAs(UnmanagedType.IDispatch)] object Object);
    }
    
    [ComImport]
    [Guid("986761E8-7269-4890-AA65-AD7C03697A6D")]
    [TypeIdentifier]
    [DefaultMember("Parameters")]
    public interface _Command : Command25
    {
        [DispId(1)]
        Connection ActiveConnection {
            // Getter and setter both pass the connection as a COM interface pointer.
            [MethodImpl(MethodImplOptions.InternalCall), DispId(1)][return: MarshalAs(UnmanagedType.Interface)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
            [param: In, MarshalAs(UnmanagedType.Interface)]
            set;
        }

        [DispId(2)]
        string CommandText {
            // The text crosses as a BSTR in both directions.
            [MethodImpl(MethodImplOptions.InternalCall), DispId(2)][return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Options defaults to -1, the adCmdUnspecified value. RecordsAffected comes back and
        /// Parameters goes in as VARIANTs, and both are optional so callers can omit them.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(5)][return: MarshalAs(UnmanagedType.Interface)]
        Recordset Execute([Optional, MarshalAs(UnmanagedType.Struct)] out object RecordsAffected, [In, Optional, MarshalAs(UnmanagedType.Struct)] ref object Parameters, [In] int Options = -1);
        /// <summary>
        /// Omitted arguments default to an empty name, the adEmpty type, input direction and size
        /// 0, and Value is sent as a VARIANT.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(6)][return: MarshalAs(UnmanagedType.Interface)]
        Parameter CreateParameter([In, Optional, DefaultParameterValue(""), MarshalAs(UnmanagedType.BStr)] string Name, [In, Optional, DefaultParameterValue(DataTypeEnum.adEmpty)] DataTypeEnum Type, [In, Optional, DefaultParameterValue(ParameterDirectionEnum.adParamInput)] ParameterDirectionEnum Direction, [In, Optional, DefaultParameterValue(0)] int Size, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Value);

        /// <summary>
        /// Declaration order fixes the vtable slots, so members of this interface must not be
        /// reordered.
        /// </summary>
        [DispId(0)]
        new Parameters Parameters {
            [MethodImpl(MethodImplOptions.InternalCall), DispId(0)][return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(7)]
        CommandTypeEnum CommandType {
            // The enum crosses as its underlying int, with no marshaling attribute.
            [MethodImpl(MethodImplOptions.InternalCall), DispId(7)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall), DispId(7)]
            [param: In]
            set;
        }
    }
}
