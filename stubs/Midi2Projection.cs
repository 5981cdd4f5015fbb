// Stand-in for the pieces of the Windows MIDI Services WinRT projection that
// src/ABI/Windows/Devices/Midi2/IMidiEndpointConnectionSourceMethods.cs names and no served package
// holds: the projected interface, its ABI type with the vtable through which native code reaches a
// managed implementation, and the generated event-source class. WinRT.Runtime and
// Windows.Foundation are the real ones from Microsoft.Windows.SDK.NET.Ref.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using global::WinRT;
using ConnectionEventHandler = Windows.Foundation.TypedEventHandler<Windows.Devices.Midi2.IMidiEndpointConnectionSource, object>;

namespace Windows.Devices.Midi2
{
    /// <summary>
    /// Lets native code add and remove handlers for the disconnected and reconnected events of a
    /// managed object implementing IMidiEndpointConnectionSource, and lets managed code subscribe
    /// to those events on a native object. MakeVftable copies IInspectable's six slots, then fills
    /// slots 6 to 9 with the four unmanaged entry points. Each add finds the managed object behind
    /// thisPtr, wraps the native handler, stores it under a new token in that object's table for
    /// that event, then attaches it. Remove detaches only a handler whose token is found, and
    /// otherwise still returns 0. Any exception comes back as its HResult. The event source
    /// registers one native handler per event, which invokes every handler subscribed on the
    /// managed side.
    /// </summary>
    [WindowsRuntimeType("Microsoft.Windows.Devices.Midi2")]
    [WindowsRuntimeHelperType(typeof(global::ABI.Windows.Devices.Midi2.IMidiEndpointConnectionSource))]
    [Guid("71c387a9-10ee-4b25-af40-ecff6c8cea83")]
    public interface IMidiEndpointConnectionSource
    {
        event ConnectionEventHandler EndpointDeviceDisconnected;
        event ConnectionEventHandler EndpointDeviceReconnected;
    }
}

namespace ABI.Windows.Devices.Midi2
{
    [Guid("71c387a9-10ee-4b25-af40-ecff6c8cea83")]
    public static unsafe class IMidiEndpointConnectionSource
    {
        /// <summary>IInspectable's six slots, then add and remove for EndpointDeviceDisconnected (6, 7) and EndpointDeviceReconnected (8, 9).</summary>
        public static readonly global::System.IntPtr AbiToProjectionVftablePtr = MakeVftable();

        static global::System.IntPtr MakeVftable()
        {
            var v = (global::System.IntPtr*)ComWrappersSupport.AllocateVtableMemory(typeof(IMidiEndpointConnectionSource), sizeof(global::System.IntPtr) * 10);
            *(IInspectable.Vftbl*)v = IInspectable.Vftbl.AbiToProjectionVftable;
            v[6] = (global::System.IntPtr)(delegate* unmanaged[Stdcall]<global::System.IntPtr, global::System.IntPtr, EventRegistrationToken*, int>)&Do_Abi_add_EndpointDeviceDisconnected_0;
            v[7] = (global::System.IntPtr)(delegate* unmanaged[Stdcall]<global::System.IntPtr, EventRegistrationToken, int>)&Do_Abi_remove_EndpointDeviceDisconnected_1;
            v[8] = (global::System.IntPtr)(delegate* unmanaged[Stdcall]<global::System.IntPtr, global::System.IntPtr, EventRegistrationToken*, int>)&Do_Abi_add_EndpointDeviceReconnected_2;
            v[9] = (global::System.IntPtr)(delegate* unmanaged[Stdcall]<global::System.IntPtr, EventRegistrationToken, int>)&Do_Abi_remove_EndpointDeviceReconnected_3;
            return (global::System.IntPtr)v;
        }

        /// <summary>The handlers that native code added, by token, per managed object and event.</summary>
        static readonly ConditionalWeakTable<global::Windows.Devices.Midi2.IMidiEndpointConnectionSource, EventRegistrationTokenTable<ConnectionEventHandler>> _disconnectedTokens = new(), _reconnectedTokens = new();

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        static int Do_Abi_add_EndpointDeviceDisconnected_0(global::System.IntPtr thisPtr, global::System.IntPtr handler, EventRegistrationToken* token) => Add(thisPtr, handler, token, _disconnectedTokens, (o, h) => o.EndpointDeviceDisconnected += h);
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        static int Do_Abi_remove_EndpointDeviceDisconnected_1(global::System.IntPtr thisPtr, EventRegistrationToken token) => Remove(thisPtr, token, _disconnectedTokens, (o, h) => o.EndpointDeviceDisconnected -= h);
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        static int Do_Abi_add_EndpointDeviceReconnected_2(global::System.IntPtr thisPtr, global::System.IntPtr handler, EventRegistrationToken* token) => Add(thisPtr, handler, token, _reconnectedTokens, (o, h) => o.EndpointDeviceReconnected += h);
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        static int Do_Abi_remove_EndpointDeviceReconnected_3(global::System.IntPtr thisPtr, EventRegistrationToken token) => Remove(thisPtr, token, _reconnectedTokens, (o, h) => o.EndpointDeviceReconnected -= h);

        static int Add(global::System.IntPtr thisPtr, global::System.IntPtr handler, EventRegistrationToken* token, ConditionalWeakTable<global::Windows.Devices.Midi2.IMidiEndpointConnectionSource, EventRegistrationTokenTable<ConnectionEventHandler>> tokens, global::System.Action<global::Windows.Devices.Midi2.IMidiEndpointConnectionSource, ConnectionEventHandler> add)
        {
            *token = default;
            try
            {
                var obj = ComWrappersSupport.FindObject<global::Windows.Devices.Midi2.IMidiEndpointConnectionSource>(thisPtr);
                var h = global::ABI.Windows.Foundation.TypedEventHandler<global::Windows.Devices.Midi2.IMidiEndpointConnectionSource, object>.FromAbi(handler);
                *token = tokens.GetOrCreateValue(obj).AddEventHandler(h);
                add(obj, h);
                return 0;
            }
            catch (global::System.Exception ex) { return ex.HResult; }
        }

        static int Remove(global::System.IntPtr thisPtr, EventRegistrationToken token, ConditionalWeakTable<global::Windows.Devices.Midi2.IMidiEndpointConnectionSource, EventRegistrationTokenTable<ConnectionEventHandler>> tokens, global::System.Action<global::Windows.Devices.Midi2.IMidiEndpointConnectionSource, ConnectionEventHandler> remove)
        {
            try
            {
                var obj = ComWrappersSupport.FindObject<global::Windows.Devices.Midi2.IMidiEndpointConnectionSource>(thisPtr);
                if (tokens.TryGetValue(obj, out var table) && table.RemoveEventHandler(token, out var h)) remove(obj, h);
                return 0;
            }
            catch (global::System.Exception ex) { return ex.HResult; }
        }
    }
}

namespace WinRT
{
    /// <summary>The event source for TypedEventHandler&lt;IMidiEndpointConnectionSource, object&gt; events.</summary>
    internal sealed unsafe class _EventSource_global__Windows_Foundation_TypedEventHandler_global__Windows_Devices_Midi2_IMidiEndpointConnectionSource__object_ : global::ABI.WinRT.Interop.EventSource<ConnectionEventHandler>
    {
        internal _EventSource_global__Windows_Foundation_TypedEventHandler_global__Windows_Devices_Midi2_IMidiEndpointConnectionSource__object_(IObjectReference objectReference, delegate* unmanaged[Stdcall]<global::System.IntPtr, global::System.IntPtr, EventRegistrationToken*, int> addHandler, delegate* unmanaged[Stdcall]<global::System.IntPtr, EventRegistrationToken, int> removeHandler, int index)
            : base(objectReference, addHandler, removeHandler, index) { }

        protected override ObjectReferenceValue CreateMarshaler(ConnectionEventHandler handler) => global::ABI.Windows.Foundation.TypedEventHandler<global::Windows.Devices.Midi2.IMidiEndpointConnectionSource, object>.CreateMarshaler2(handler);

        protected override global::ABI.WinRT.Interop.EventSourceState<ConnectionEventHandler> CreateEventSourceState() => new EventState(ObjectReference.ThisPtr, Index);

        /// <summary>Its one handler, registered with the native object, invokes every handler subscribed here.</summary>
        sealed class EventState(global::System.IntPtr obj, int index) : global::ABI.WinRT.Interop.EventSourceState<ConnectionEventHandler>(obj, index)
        {
            protected override ConnectionEventHandler GetEventInvoke() => (sender, args) => TargetDelegate?.Invoke(sender, args);
        }
    }
}
