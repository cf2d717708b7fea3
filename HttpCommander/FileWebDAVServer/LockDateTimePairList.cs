/*
 * Serializable named list of LockDateTimePair items; serializing it also needs serializable
 * elements.
 */
using System;
using System.Collections.Generic;

namespace HttpCommander.FileWebDAVServer
{
    [Serializable]
    public sealed class LockDateTimePairList :
        List<LockDateTimePair>
    {
        public LockDateTimePairList() { }
    }
}
