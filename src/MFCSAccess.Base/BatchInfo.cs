/*
 * Holds a batch name with begin and end times as a mutable value type; the two-argument
 * constructor and Empty fill unset times with Constants.EmptyDateTime.
 */
using System;

namespace MFCSAccess.Base
{
    public struct BatchInfo
    {
        public static readonly BatchInfo Empty = new BatchInfo("", Constants.EmptyDateTime);

        public string name;
        public System.DateTime begin;
        public System.DateTime end;

        public BatchInfo(string name, DateTime begin, DateTime end)
        {
            this.name  = name;
            this.begin = begin;
            this.end   = end;
        }

        public BatchInfo(string name, DateTime begin) :
            this(name, begin, Constants.EmptyDateTime)
        {}
    }
}
