/*
 * Connection contract exposing a clock and its nodes, and reading or writing the values of tag
 * arrays through caller-supplied arrays: current values, values on an interval from begin, or
 * values per batch id with a time hint.
 */
using System;
using System.Collections.Generic;

namespace MFCSAccess.Base
{
    public interface IConnection : IDisposable
    {
        DateTime CurrentTime { get; }

        IEnumerable<INode> Nodes { get; }

        void ReadCurrentData(ITag[] tags, object[] data);
        void ReadHistoricalData(ITag[] tags, object[][] data, DateTime begin, TimeSpan interval);
        void ReadBatchData(ITag[] tags, object[] data, string batchId, DateTime hint);
        void ReadDiscreteData(ITag[] tags, object[][] data, string batchId, DateTime hint);

        void WriteHistoricalData(ITag[] tags, object[][] data, DateTime begin, TimeSpan interval);
        void WriteBatchData(ITag[] tags, object[] data, string batchId, DateTime hint);
    }
}
