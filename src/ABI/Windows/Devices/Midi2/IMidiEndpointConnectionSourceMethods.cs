/*
 * Exposes the native disconnect and reconnect events of a MIDI endpoint connection source as
 * managed subscribe and unsubscribe operations. Each event has its own lazily created weak table
 * that maps a projected object to one event source. That event source wraps the native add and
 * remove functions read from the object's vtable. Repeated lookups for the same object reuse that
 * entry, so handlers added and removed later go through the same event source.
 */
using ConnectionEventHandler = Windows.Foundation.TypedEventHandler<Windows.Devices.Midi2.IMidiEndpointConnectionSource, object>;

namespace ABI.Windows.Devices.Midi2 {
public static unsafe class IMidiEndpointConnectionSourceMethods
{
    /// <summary>
    /// Stays null until the first lookup. It is volatile so that a table published by one thread is
    /// seen by the others.
    /// </summary>
    static volatile global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<ConnectionEventHandler>> _EndpointDeviceDisconnected_;
    static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<ConnectionEventHandler>> MakeEndpointDeviceDisconnectedTable()
    {
        // The new table is stored only if the field is still null. If two threads race here, the
        // loser's table is dropped and both return the one that was stored.
        global::System.Threading.Interlocked.CompareExchange(ref _EndpointDeviceDisconnected_, new global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<ConnectionEventHandler>>(), null);
        return _EndpointDeviceDisconnected_;
    }
    /// <summary>
    /// After the first call this reads the field directly and creates nothing.
    /// </summary>
    static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<ConnectionEventHandler>> _EndpointDeviceDisconnected => _EndpointDeviceDisconnected_ ?? MakeEndpointDeviceDisconnectedTable();
    /// <summary>
    /// Both delegates are bound to one event source instance. This lets a later Unsubscribe find
    /// the handler that Subscribe registered.
    /// </summary>
    public static (Action<ConnectionEventHandler>, Action<ConnectionEventHandler>) Get_EndpointDeviceDisconnected(global::WinRT.IObjectReference _obj, object _thisObj) { var __ = Get_EndpointDeviceDisconnected2(_obj, _thisObj); return (__.Subscribe, __.Unsubscribe); }
    /// <summary>
    /// The factory runs only when _thisObj has no entry yet. It treats vtable slots 6 and 7 of the
    /// native pointer as the add and remove functions. Because the table is weak, the entry is
    /// dropped once _thisObj is no longer reachable.
    /// </summary>
    public static ABI.WinRT.Interop.EventSource<ConnectionEventHandler> Get_EndpointDeviceDisconnected2(global::WinRT.IObjectReference _obj, object _thisObj) => _EndpointDeviceDisconnected.GetValue(_thisObj, (key) => { var __this = _obj.ThisPtr; return new global::WinRT._EventSource_global__Windows_Foundation_TypedEventHandler_global__Windows_Devices_Midi2_IMidiEndpointConnectionSource__object_(_obj, ((delegate* unmanaged[Stdcall]<global::System.IntPtr, global::System.IntPtr, global::WinRT.EventRegistrationToken*, int>*)*(void***)__this)[6], ((delegate* unmanaged[Stdcall]<global::System.IntPtr, global::WinRT.EventRegistrationToken, int>*)*(void***)__this)[7], 0); });
    static volatile global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<ConnectionEventHandler>> _EndpointDeviceReconnected_;
    static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<ConnectionEventHandler>> MakeEndpointDeviceReconnectedTable()
    {
        global::System.Threading.Interlocked.CompareExchange(ref _EndpointDeviceReconnected_, new global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<ConnectionEventHandler>>(), null);
        return _EndpointDeviceReconnected_;
    }
    static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<ConnectionEventHandler>> _EndpointDeviceReconnected => _EndpointDeviceReconnected_ ?? MakeEndpointDeviceReconnectedTable();
    public static (Action<ConnectionEventHandler>, Action<ConnectionEventHandler>) Get_EndpointDeviceReconnected(global::WinRT.IObjectReference _obj, object _thisObj) { var __ = Get_EndpointDeviceReconnected2(_obj, _thisObj); return (__.Subscribe, __.Unsubscribe); }
    /// <summary>
    /// This mirrors the disconnect path, but uses vtable slots 8 and 9.
    /// </summary>
    public static ABI.WinRT.Interop.EventSource<ConnectionEventHandler> Get_EndpointDeviceReconnected2(global::WinRT.IObjectReference _obj, object _thisObj) => _EndpointDeviceReconnected.GetValue(_thisObj, (key) => { var __this = _obj.ThisPtr; return new global::WinRT._EventSource_global__Windows_Foundation_TypedEventHandler_global__Windows_Devices_Midi2_IMidiEndpointConnectionSource__object_(_obj, ((delegate* unmanaged[Stdcall]<global::System.IntPtr, global::System.IntPtr, global::WinRT.EventRegistrationToken*, int>*)*(void***)__this)[8], ((delegate* unmanaged[Stdcall]<global::System.IntPtr, global::WinRT.EventRegistrationToken, int>*)*(void***)__this)[9], 1); });
    public static global::System.IntPtr AbiToProjectionVftablePtr => ABI.Windows.Devices.Midi2.IMidiEndpointConnectionSource.AbiToProjectionVftablePtr;
}
}
