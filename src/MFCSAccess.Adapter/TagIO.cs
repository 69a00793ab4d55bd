/*
 * Every method of this ITagIO has an empty body, so reads leave the caller's arrays as passed in
 * and writes store nothing. Instance exposes one shared object.
 */
using System;
using System.Collections.Generic;
using MFCSAccess.Base;

namespace MFCSAccess.Adapter
{
    public class TagIO : ITagIO
    {
        /// <summary>
        /// Created when the type is first used; the implicit public constructor still lets callers
        /// make other instances.
        /// </summary>
        private static TagIO instance = new TagIO();

        public static TagIO Instance => TagIO.instance;

        /// <summary>
        /// No element of data is filled, so it keeps whatever values the caller put in.
        /// </summary>
        public void ReadCurrentData(IList<KeyValuePair<ITag, int>> tags, object[] data)
        {
        }

        public void ReadHistoricalData(IList<KeyValuePair<ITag, int>> tags, object[][] data, DateTime begin, TimeSpan interval)
        {
        }

        public void ReadBatchData(IList<KeyValuePair<ITag, int>> tags, object[] data, string batchId, DateTime hint)
        {
        }

        public void ReadDiscreteData(IList<KeyValuePair<ITag, int>> tags, object[][] data, string batchId, DateTime hint)
        {
        }

        public void WriteHistoricalData(IList<KeyValuePair<ITag, int>> tags, object[][] data, DateTime begin, TimeSpan interval)
        {
        }

        public void WriteBatchData(IList<KeyValuePair<ITag, int>> tags, object[] data, string batchId, DateTime hint)
        {
        }
    }
}
