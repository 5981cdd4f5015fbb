// Stand-in for Windows MIDI Services (the in-box Windows.Devices.Midi2 API and its service), which
// runs only on Windows and no registry serves. Only the members Program.cs calls. The service's
// transient loopbacks are kept in one file of the user's LocalApplicationData, so every process of
// the user sees the same ones.
using System.Text.Json;

namespace Windows.Devices.Midi2
{
    public static class MidiApi
    {
        /// <summary>The stand-in service is there once its store folder can be made.</summary>
        public static bool EnsureServiceAvailable() { Directory.CreateDirectory(Path.GetDirectoryName(Transports.BasicLoopback.MidiBasicLoopbackManager.StorePath)!); return true; }
    }
}

namespace Windows.Devices.Midi2.Transports.BasicLoopback
{
    public sealed class MidiBasicLoopbackEndpointDefinition { public string Name { get; set; } = ""; public string Description { get; set; } = ""; public string UniqueId { get; set; } = ""; }
    public sealed class MidiBasicLoopbackEndpointCreationConfig(MidiBasicLoopbackEndpointDefinition definition) { public MidiBasicLoopbackEndpointDefinition EndpointDefinition { get; } = definition; }
    public sealed class MidiBasicLoopbackEndpointRemovalConfig(Guid associationId) { public Guid AssociationId { get; } = associationId; }
    public sealed class MidiBasicLoopbackEndpointEntry { public Guid AssociationId { get; set; } public MidiBasicLoopbackEndpointDefinition Definition { get; set; } = new(); }
    public sealed class MidiBasicLoopbackEndpointCreationResult { public bool Success { get; init; } public string ErrorMessage { get; init; } = ""; public MidiBasicLoopbackEndpointEntry CreatedLoopbackEntry { get; init; } = new(); }
    public sealed class MidiBasicLoopbackEndpointRemovalResult { public bool Success { get; init; } public string ErrorMessage { get; init; } = ""; }

    public static class MidiBasicLoopbackManager
    {
        internal static string StorePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MidiServices", "transient-loopbacks.json");

        public static bool IsTransportAvailable => true;

        public static MidiBasicLoopbackEndpointCreationResult CreateTransientLoopback(MidiBasicLoopbackEndpointCreationConfig config) => Update(entries =>
        {
            var d = config.EndpointDefinition;
            if (entries.Exists(e => string.Equals(e.Definition.UniqueId, d.UniqueId, StringComparison.OrdinalIgnoreCase)))
                return new MidiBasicLoopbackEndpointCreationResult { ErrorMessage = $"A loopback endpoint with the unique id \"{d.UniqueId}\" already exists." };
            var entry = new MidiBasicLoopbackEndpointEntry { AssociationId = Guid.NewGuid(), Definition = d };
            entries.Add(entry);
            return new MidiBasicLoopbackEndpointCreationResult { Success = true, CreatedLoopbackEntry = entry };
        });

        public static MidiBasicLoopbackEndpointRemovalResult RemoveTransientLoopback(MidiBasicLoopbackEndpointRemovalConfig config) => Update(entries =>
            entries.RemoveAll(e => e.AssociationId == config.AssociationId) > 0
                ? new MidiBasicLoopbackEndpointRemovalResult { Success = true }
                : new MidiBasicLoopbackEndpointRemovalResult { ErrorMessage = $"No loopback endpoint has the association id {config.AssociationId}." });

        /// <summary>
        /// Reads, changes and writes the store under an exclusive lock, so that processes changing
        /// it at once don't lose each other's loopbacks.
        /// </summary>
        static T Update<T>(Func<List<MidiBasicLoopbackEndpointEntry>, T> change)
        {
            MidiApi.EnsureServiceAvailable();
            for (int tries = 0; ; tries++)
            {
                FileStream file;
                try { file = new FileStream(StorePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (tries < 500) { Thread.Sleep(10); continue; }
                using (file)
                {
                    var entries = file.Length == 0 ? new() : JsonSerializer.Deserialize<List<MidiBasicLoopbackEndpointEntry>>(file) ?? new();
                    var result = change(entries);
                    file.SetLength(0);
                    JsonSerializer.Serialize(file, entries);
                    return result;
                }
            }
        }
    }
}
