/*
 * Orders nodes by name with String.Compare, which is culture-sensitive and places null names
 * before all others. A single shared instance is exposed through Instance.
 */
using System;
using System.Collections.Generic;
using MFCSAccess.Base;

namespace MFCSAccess.Adapter
{
    /// <summary>
    /// Compare INode by their name
    /// </summary>
    internal sealed class NodeNameComparer : IComparer<INode>
    {
        public static NodeNameComparer Instance
        {
            get { return instance; }
        }

        public int Compare(INode lhs, INode rhs)
        {
            return String.Compare(lhs.GetName(), rhs.GetName());
        }

        private static readonly NodeNameComparer instance = new NodeNameComparer();
    }
}
