/*
 * Base implementation of INode that holds a name, child nodes and tags. Children are kept sorted
 * by name with NodeNameComparer after every addition, while tags keep their insertion order. The
 * batch methods return empty results unless a subclass overrides them.
 */
using System;
using System.Collections.Generic;
using MFCSAccess.Base;

namespace MFCSAccess.Adapter
{
    /// <summary>
    /// Base class for nodes
    /// </summary>
    internal class Node : INode
    {
        public Node(Connection connection, string name)
        {
            this.connection = connection;
            this.name = name;
        }

        public string GetName()
        {
            return this.name;
        }

        public int GetNumNodes()
        {
            return this.nodes.Count;
        }

        public INode GetNode(int nodeIndex)
        {
            // The index must be from 0 to GetNumNodes() - 1; otherwise List indexing throws.
            return this.nodes[nodeIndex];
        }

        public int GetNumTags()
        {
            return this.tags.Count;
        }

        public ITag GetTag(int tagIndex)
        {
            return this.tags[tagIndex];
        }

        public virtual IList<BatchInfo> GetActiveBatches(DateTime beginTime, DateTime endTime)
        {
            return new List<BatchInfo>();
        }

        public virtual BatchInfo GetBatchInfo(string batchId, DateTime hint)
        {
            return BatchInfo.Empty;
        }

        protected void AddNode(Node node)
        {
            this.nodes.Add(node);
            // Sorting again on every add keeps GetNode indices in name order, so the index of an
            // existing child can change when a node is added.
            this.nodes.Sort(NodeNameComparer.Instance);
        }

        protected void AddTag(ITag tag)
        {
            this.tags.Add(tag);
        }

        private Connection connection;
        private string name;
        private List<INode> nodes = new List<INode>();
        private List<ITag> tags = new List<ITag>();
    }
}
