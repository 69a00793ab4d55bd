/*
 * Holds a tag's name and the ITagIO passed to the constructor, and returns them unchanged.
 */
using System;
using MFCSAccess.Base;

namespace MFCSAccess.Adapter
{
    internal class Tag : ITag
    {
        private readonly string name;
        private readonly ITagIO tagIO;

        public Tag(string name, ITagIO tagIO)
        {
            this.name = name;
            this.tagIO = tagIO;
        }

        public string GetName()
        {
            return this.name;
        }

        public DateTime GetUpdateTime()
        {
            // Returns the clock's UTC time on each call, not a time stored with the tag.
            return DateTime.UtcNow;
        }

        public ITagIO GetTagIO()
        {
            return this.tagIO;
        }
    }
}
