/*
 * Which computer wrote a row. The id is made once and kept in the edition's settings folder, so a
 * computer stays the same writer across starts.
 */
using System.IO;

namespace IxroVio.Data;

public sealed class DeviceIdentity
{
    private static DeviceIdentity? _current;

    private DeviceIdentity(string deviceId) => DeviceId = deviceId;

    /// <summary>This computer's id, stamped on every row it writes.</summary>
    public string DeviceId { get; }

    /// <summary>This computer, read from its file or made on first use.</summary>
    public static DeviceIdentity Current => _current ??= new DeviceIdentity(ReadOrMake());

    private static string ReadOrMake()
    {
        var path = Path.Combine(MachineFile.Folder, "device-id.txt");
        try
        {
            if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } kept) return kept;
            Directory.CreateDirectory(MachineFile.Folder);
            var made = Guid.NewGuid().ToString();
            File.WriteAllText(path, made);
            return made;
        }
        catch (IOException)
        {
            // A folder that cannot be written still gets an id for this run.
            return Guid.NewGuid().ToString();
        }
    }
}
