/*
 * Wraps a managed connection in WinRT.Runtime's CCW and checks three things: the interface's first
 * word must be the projection's vtable; the disconnected event source must come back as the same
 * object for the same pair; and handlers added through the returned delegates must fire only for
 * their own event until they are removed.
 */
using Windows.Devices.Midi2;
using Windows.Foundation;
using WinRT;
using Xunit;
using IMidiEndpointConnectionSourceMethods = ABI.Windows.Devices.Midi2.IMidiEndpointConnectionSourceMethods;

public class EventSourceTests
{
    /// <summary>Stands in for the service's connection.</summary>
    sealed class Connection : IMidiEndpointConnectionSource
    {
        public event TypedEventHandler<IMidiEndpointConnectionSource, object>? EndpointDeviceDisconnected, EndpointDeviceReconnected;
        /// <summary>
        /// Raises the event with null args, so handlers get only the sender; with no subscriber,
        /// the ?. call does nothing.
        /// </summary>
        public void Disconnect() => EndpointDeviceDisconnected?.Invoke(this, null!);
        public void Reconnect() => EndpointDeviceReconnected?.Invoke(this, null!);
    }

    [Fact]
    public unsafe void EventSourcesReachTheObjectThroughItsVtable()
    {
        var connection = new Connection();
        // WinRT.Runtime's CCW answers IAgileObject, so the reference needs no COM context.
        var obj = ComWrappersSupport.CreateCCWForObject(connection).As<WinRT.Interop.IUnknownVftbl>(typeof(IMidiEndpointConnectionSource).GUID);
        // The first word of a COM interface pointer is its vtable, so the adds and removes below
        // reach the connection through this table's slots.
        Assert.Equal(IMidiEndpointConnectionSourceMethods.AbiToProjectionVftablePtr, *(IntPtr*)obj.ThisPtr);
        Assert.Same(IMidiEndpointConnectionSourceMethods.Get_EndpointDeviceDisconnected2(obj, connection), IMidiEndpointConnectionSourceMethods.Get_EndpointDeviceDisconnected2(obj, connection));

        int disconnected = 0, reconnected = 0;
        TypedEventHandler<IMidiEndpointConnectionSource, object> onDisconnected = (s, a) => disconnected++, onReconnected = (s, a) => reconnected++;
        var (subscribe, unsubscribe) = IMidiEndpointConnectionSourceMethods.Get_EndpointDeviceDisconnected(obj, connection);
        IMidiEndpointConnectionSourceMethods.Get_EndpointDeviceReconnected(obj, connection).Item1(onReconnected);
        subscribe(onDisconnected);
        connection.Disconnect();
        Assert.Equal((1, 0), (disconnected, reconnected));
        connection.Reconnect();
        Assert.Equal((1, 1), (disconnected, reconnected));

        unsubscribe(onDisconnected);
        connection.Disconnect();
        connection.Reconnect();
        // After unsubscribe, Disconnect no longer counts, but the reconnected handler still does,
        // so (1, 1) becomes (1, 2).
        Assert.Equal((1, 2), (disconnected, reconnected));
    }
}
