/*
 * Writes a set of checkpoint objects to JSON files on a background task, one checkpoint at a time:
 * Start launches the write and Complete must consume its result before another Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.IO;

namespace VikingStoryteller;

// Runtime-only checkpoint boundary. Callers hand over detached DTO states keyed by file name; each entry is written
// as a JSON file on a background task, and status.json is written last.
public sealed class CheckpointWriter
{
    private Task task;
    private DateTime capturedUtc;
    public bool Busy => task != null && !task.IsCompleted;
    public bool Pending => task != null;
    public void Start(string directory, Dictionary<string, object> detached, DateTime utc)
    {
        if (task != null) throw new InvalidOperationException("Consume previous checkpoint before starting another");
        capturedUtc = utc;
        task = Task.Factory.StartNew(() => Write(directory, detached));
    }
    public bool Complete(bool wait, out DateTime checkpoint, out Exception error)
    {
        checkpoint = default;
        error = null;
        // Without wait, an unfinished write returns false and stays pending; otherwise this blocks
        // until it ends.
        if (task == null || !wait && !task.IsCompleted) return false;
        // checkpoint gets the capture time only on success; a failure is returned in error, and
        // task is cleared either way so Start can run again.
        try { task.GetAwaiter().GetResult(); checkpoint = capturedUtc; }
        catch (Exception e) { error = e; }
        finally { task = null; }
        return true;
    }
    public static void Write(string directory, Dictionary<string, object> detached)
    {
        JsonSerializerSettings settings = new() { TypeNameHandling = TypeNameHandling.None, NullValueHandling = NullValueHandling.Ignore };
        // status.json sorts last and the stable OrderBy keeps other entries in dictionary order.
        foreach (KeyValuePair<string, object> entry in detached.OrderBy(e => e.Key == "status.json" ? 1 : 0))
        {
            if (Path.GetFileName(entry.Key) != entry.Key) throw new InvalidDataException("Checkpoint must use a file name");
            string path = Path.Combine(directory, entry.Key);
            string temp = path + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonConvert.SerializeObject(entry.Value, Formatting.None, settings));
                // Writing a temp file first keeps a failed serialization from touching the target;
                // finally removes any leftover temp.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
