using System;
using System.Collections.Generic;

namespace HttpCommander.FileWebDAVServer
{
    [Serializable]
    public sealed class LockDateTimePairList :
        List<Sphorium.WebDAV.Server.Framework.Classes.LockDateTimePair>
    {
        public LockDateTimePairList() { }
    }
}
