/*
 * Tag contract giving a name, a last update time and an ITagIO that performs its reads and writes.
 */
using System;
using System.Collections.Generic;

namespace MFCSAccess.Base
{
    public interface ITag
    {
        string GetName();

        DateTime GetUpdateTime();

        ITagIO GetTagIO();
    }

    /// <summary>
    /// Mirrors the read and write methods of IConnection, but takes a list of tags, each paired
    /// with an int, instead of a plain tag array.
    /// </summary>
    public interface ITagIO
    {
        void ReadCurrentData(IList<KeyValuePair<ITag, int>> tags, object[] data);
        void ReadHistoricalData(IList<KeyValuePair<ITag, int>> tags, object[][] data, DateTime begin, TimeSpan interval);
        void ReadBatchData(IList<KeyValuePair<ITag, int>> tags, object[] data, string batchId, DateTime hint);
        void ReadDiscreteData(IList<KeyValuePair<ITag, int>> tags, object[][] data, string batchId, DateTime hint);

        void WriteHistoricalData(IList<KeyValuePair<ITag, int>> tags, object[][] data, DateTime begin, TimeSpan interval);
        void WriteBatchData(IList<KeyValuePair<ITag, int>> tags, object[] data, string batchId, DateTime hint);
    }
}
