// Does the SimApi host's part: configures the adapter, opens a Connection and reads every node
// through MFCSAccess.Base.IConnection / INode / ITag.
// Usage: <configurationName> <databaseFolder> <beginUtc> <intervalSeconds> <samples>
using System;
using System.Globalization;
using System.Linq;
using MFCSAccess.Adapter;
using MFCSAccess.Base;

// Saves the given database folder into the named configuration before opening a Connection under
// that name. For each node it fetches tags by index, then prints current values, a table of evenly
// spaced historical samples, and the batches active in the sampled window, with null values shown
// as "null".
string name = args[0];
Configuration configuration = Configuration.LoadOrCreate(name);
configuration.DatabasePath = args[1];
configuration.Save();

// A timestamp without an offset is read as UTC.
DateTime begin = DateTime.Parse(args[2], CultureInfo.InvariantCulture,
    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
TimeSpan interval = TimeSpan.FromSeconds(double.Parse(args[3], CultureInfo.InvariantCulture));
int samples = int.Parse(args[4], CultureInfo.InvariantCulture);
// End is the time of the last sample, not one interval past it: begin 00:00, 60 s interval and 5
// samples give 00:04.
DateTime end = begin + TimeSpan.FromTicks(interval.Ticks * (samples - 1));

using (IConnection connection = new Connection(name))
{
    foreach (INode node in connection.Nodes)
    {
        ITag[] tags = Enumerable.Range(0, node.GetNumTags()).Select(node.GetTag).ToArray();
        Console.WriteLine($"Node {node.GetName()}");

        // The caller allocates the result slots, one per tag in the order of tags.
        object[] current = new object[tags.Length];
        connection.ReadCurrentData(tags, current);
        for (int i = 0; i < tags.Length; i++)
        {
            Console.WriteLine($"  {tags[i].GetName()} = {current[i] ?? "null"}");
        }

        // One row per sample, each with one column per tag.
        object[][] history = Enumerable.Range(0, samples).Select(_ => new object[tags.Length]).ToArray();
        connection.ReadHistoricalData(tags, history, begin, interval);
        Console.WriteLine("  time                  " + string.Join("  ", tags.Select(tag => tag.GetName())));
        for (int k = 0; k < samples; k++)
        {
            // Computed like end, so row k gets the time of sample k.
            DateTime time = begin + TimeSpan.FromTicks(interval.Ticks * k);
            Console.WriteLine($"  {time:u}  " + string.Join("  ", history[k].Select(value => value ?? "null")));
        }

        foreach (BatchInfo batch in node.GetActiveBatches(begin, end))
        {
            // The batch is looked up again by name and begin, and both results are printed side by
            // side.
            BatchInfo info = node.GetBatchInfo(batch.name, batch.begin);
            Console.WriteLine($"  batch {batch.name}: {batch.begin:u} to {batch.end:u}; info: {info.name}, {info.begin:u} to {info.end:u}");
        }
    }
}
