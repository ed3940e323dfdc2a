/*
 * Lets native COM callers reach managed IShellLink and IPersistFile objects. Each Exports
 * interface pairs a method table at a fixed address with one unmanaged entry point per method.
 * Every entry point recovers the managed object from the dispatch pointer, turns UTF-16 pointers
 * into strings and integer flags into bools, and calls the managed method. It returns 0 on success
 * or an HRESULT made from the thrown exception. The InterfaceType classes hand out each table's
 * address together with the interface identifier it answers to.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using Miralor.Launcher.Link;
using ComInterfaceDispatch = System.Runtime.InteropServices.ComWrappers.ComInterfaceDispatch;

/// <summary>
/// Marks the interface as a runtime cast target for IShellLink; it holds only static entry points.
/// </summary>
[DynamicInterfaceCastableImplementation]
unsafe interface ShellLinkExports : IShellLink {
    /// <summary>
    /// FixedAddressValueType keeps this struct at one address for the life of the process, so the
    /// raw pointer taken in ShellLinkInterfaceType stays valid.
    /// </summary>
    [FixedAddressValueType] public static readonly ShellLinkVtable Vtable;
    /// <summary>
    /// The member-function convention matches how native code calls COM methods, with the object
    /// pointer first. The buffer pointer, its length and the flags pass through unchanged, and the
    /// managed GetPath receives the caller's buffer.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal static int ABI_GetPath(ComInterfaceDispatch* __this_native, nint file, int max, nint data, uint flags) {
        try { ComInterfaceDispatch.GetInstance<IShellLink>(__this_native).GetPath(file, max, data, flags); return 0; }
        catch (Exception e) { return ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e); }
    }
    /// <summary>
    /// The item ID list pointer is handed over as a raw address without conversion.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal static int ABI_SetIDList(ComInterfaceDispatch* __this_native, nint list) {
        try { ComInterfaceDispatch.GetInstance<IShellLink>(__this_native).SetIDList(list); return 0; }
        catch (Exception e) { return ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e); }
    }
    /// <summary>
    /// Uses the same buffer-and-length pattern as GetPath: the caller owns the memory and the
    /// managed side gets its size.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal static int ABI_GetDescription(ComInterfaceDispatch* __this_native, nint name, int max) {
        try { ComInterfaceDispatch.GetInstance<IShellLink>(__this_native).GetDescription(name, max); return 0; }
        catch (Exception e) { return ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e); }
    }
    /// <summary>
    /// The incoming string is copied into a managed string before the call. Because the copy sits
    /// inside the try, a failure there also becomes an HRESULT.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal static int ABI_SetDescription(ComInterfaceDispatch* __this_native, ushort* __name_native) {
        string __name = default;
        try {
            __name = Utf16StringMarshaller.ConvertToManaged(__name_native);
            ComInterfaceDispatch.GetInstance<IShellLink>(__this_native).SetDescription(__name);
            return 0;
        } catch (Exception __exception) { return ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(__exception); }
    }
    /// <summary>
    /// Passes the buffer and its length through, as in GetDescription.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal static int ABI_GetWorkingDirectory(ComInterfaceDispatch* __this_native, nint dir, int max) {
        try { ComInterfaceDispatch.GetInstance<IShellLink>(__this_native).GetWorkingDirectory(dir, max); return 0; }
        catch (Exception e) { return ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e); }
    }
    /// <summary>
    /// Converts the directory pointer to a string, then forwards it.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal static int ABI_SetWorkingDirectory(ComInterfaceDispatch* __this_native, ushort* __dir_native) {
        string dir = default;
        try {
            dir = Utf16StringMarshaller.ConvertToManaged(__dir_native);
            ComInterfaceDispatch.GetInstance<IShellLink>(__this_native).SetWorkingDirectory(dir);
            return 0;
        } catch (Exception __exception) { return ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(__exception); }
    }
    /// <summary>
    /// The argument buffer and max go to the managed side untouched.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal static int ABI_GetArguments(ComInterfaceDispatch* __this_native, nint args, int max) {
        try { ComInterfaceDispatch.GetInstance<IShellLink>(__this_native).GetArguments(args, max); return 0; }
        catch (Exception e) { return ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e); }
    }
    /// <summary>
    /// Command-line arguments arrive as a UTF-16 pointer and are forwarded as a string.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal static int ABI_SetArguments(ComInterfaceDispatch* __this_native, ushort* __args_native) {
        string args = default;
        try {
            args = Utf16StringMarshaller.ConvertToManaged(__args_native);
            ComInterfaceDispatch.GetInstance<IShellLink>(__this_native).SetArguments(args);
            return 0;
        } catch (Exception __exception) { return ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(__exception); }
    }
    /// <summary>
    /// The hotkey value crosses as a 16-bit number with no conversion.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal static int ABI_SetHotkey(ComInterfaceDispatch* __this_native, ushort key) {
        try { ComInterfaceDispatch.GetInstance<IShellLink>(__this_native).SetHotkey(key); return 0; }
        catch (Exception __exception) { return ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(__exception); }
    }
    /// <summary>
    /// The show command is an integer passed straight through.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal static int ABI_SetShowCmd(ComInterfaceDispatch* __this_native, int show) {
        try { ComInterfaceDispatch.GetInstance<IShellLink>(__this_native).SetShowCmd(show); return 0; }
        catch (Exception __exception) { return ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(__exception); }
    }
    /// <summary>
    /// The path is converted, while the icon index goes through as is.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal static int ABI_SetIconLocation(ComInterfaceDispatch* __this_native, ushort* __path_native, int icon) {
        string path = default;
        try {
            path = Utf16StringMarshaller.ConvertToManaged(__path_native);
            ComInterfaceDispatch.GetInstance<IShellLink>(__this_native).SetIconLocation(path, icon);
            return 0;
        } catch (Exception __exception) { return ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(__exception); }
    }
    /// <summary>
    /// The reserved value is forwarded untouched along with the converted path.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal static int ABI_SetRelativePath(ComInterfaceDispatch* __this_native, ushort* __path_native, uint reserved) {
        string path = default;
        try {
            path = Utf16StringMarshaller.ConvertToManaged(__path_native);
            ComInterfaceDispatch.GetInstance<IShellLink>(__this_native).SetRelativePath(path, reserved);
            return 0;
        } catch (Exception __exception) { return ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(__exception); }
    }
    /// <summary>
    /// The window handle and flags go through as raw values.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal static int ABI_Resolve(ComInterfaceDispatch* __this_native, nint window, uint flags) {
        try { ComInterfaceDispatch.GetInstance<IShellLink>(__this_native).Resolve(window, flags); return 0; }
        catch (Exception e) { return ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e); }
    }
    /// <summary>
    /// The target path is converted and forwarded; errors become HRESULTs as in the other entry
    /// points.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal static int ABI_SetPath(ComInterfaceDispatch* __this_native, ushort* __file_native) {
        string file = default;
        try {
            file = Utf16StringMarshaller.ConvertToManaged(__file_native);
            ComInterfaceDispatch.GetInstance<IShellLink>(__this_native).SetPath(file);
            return 0;
        } catch (Exception __exception) { return ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(__exception); }
    }
}
/// <summary>
/// Supplies the IShellLink table and identifier through the IIUnknownInterfaceType contract.
/// </summary>
unsafe class ShellLinkInterfaceType : IIUnknownInterfaceType {
    /// <summary>
    /// Taking a raw pointer to the readonly table holds up only because FixedAddressValueType keeps
    /// its address fixed.
    /// </summary>
    public static void** ManagedVirtualMethodTable => (void**)Unsafe.AsPointer(ref Unsafe.AsRef(in ShellLinkExports.Vtable));
    /// <summary>
    /// The interface identifier that callers query for to obtain this table.
    /// </summary>
    public static Guid Iid { get; } = new(new byte[] { 0xF9, 0x14, 0x02, 0x00, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 });
}
/// <summary>
/// Runtime cast target for IPersistFile, built the same way as ShellLinkExports.
/// </summary>
[DynamicInterfaceCastableImplementation]
unsafe interface PersistFileExports : IPersistFile {
    /// <summary>
    /// Fixed-address table whose pointer PersistFileInterfaceType hands out.
    /// </summary>
    [FixedAddressValueType] public static readonly PersistFileVtable Vtable;
    /// <summary>
    /// Unlike the other entry points, this returns the managed result itself as the HRESULT, so the
    /// managed IsDirty picks the success code.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal static int ABI_IsDirty(ComInterfaceDispatch* __this_native) {
        try { return ComInterfaceDispatch.GetInstance<IPersistFile>(__this_native).IsDirty(); }
        catch (Exception e) { return ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(e); }
    }
    /// <summary>
    /// The file name is converted, and the access mode flags pass through.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal static int ABI_Load(ComInterfaceDispatch* __this_native, ushort* __file_native, uint mode) {
        string file = default;
        try {
            file = Utf16StringMarshaller.ConvertToManaged(__file_native);
            ComInterfaceDispatch.GetInstance<IPersistFile>(__this_native).Load(file, mode);
            return 0;
        } catch (Exception __exception) { return ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(__exception); }
    }
    /// <summary>
    /// The native BOOL arrives as an int, and any nonzero value, e.g. 1 or -1, becomes true.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal static int ABI_Save(ComInterfaceDispatch* __this_native, ushort* __file_native, int __remember_native) {
        string file = default;
        bool remember = default;
        try {
            remember = __remember_native != 0;
            file = Utf16StringMarshaller.ConvertToManaged(__file_native);
            ComInterfaceDispatch.GetInstance<IPersistFile>(__this_native).Save(file, remember);
            return 0;
        } catch (Exception __exception) { return ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(__exception); }
    }
    /// <summary>
    /// Converts the file name and forwards it to SaveCompleted.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvMemberFunction)])]
    internal static int ABI_SaveCompleted(ComInterfaceDispatch* __this_native, ushort* __file_native) {
        string file = default;
        try {
            file = Utf16StringMarshaller.ConvertToManaged(__file_native);
            ComInterfaceDispatch.GetInstance<IPersistFile>(__this_native).SaveCompleted(file);
            return 0;
        } catch (Exception __exception) { return ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(__exception); }
    }
}
/// <summary>
/// Supplies the IPersistFile table and identifier through the same contract.
/// </summary>
unsafe class PersistFileInterfaceType : IIUnknownInterfaceType {
    /// <summary>
    /// Follows the same fixed-address rule as ShellLinkInterfaceType.
    /// </summary>
    public static void** ManagedVirtualMethodTable => (void**)Unsafe.AsPointer(ref Unsafe.AsRef(in PersistFileExports.Vtable));
    /// <summary>
    /// The identifier callers query for to get the IPersistFile table.
    /// </summary>
    public static Guid Iid { get; } = new(new byte[] { 0x0B, 0x01, 0x00, 0x00, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 });
}
