/*
 * Tree node with indexed child nodes and tags, which lists batches active in a time span or finds
 * one by id.
 */
using System;
using System.Collections.Generic;

namespace MFCSAccess.Base
{
    public interface INode
    {
        string GetName();

        int GetNumNodes();
        INode GetNode(int nodeIndex);

        int GetNumTags();
        ITag GetTag(int tagIndex);

        IList<BatchInfo> GetActiveBatches(DateTime begin, DateTime end);

        BatchInfo GetBatchInfo(string batchId, DateTime hint);
    }
}
