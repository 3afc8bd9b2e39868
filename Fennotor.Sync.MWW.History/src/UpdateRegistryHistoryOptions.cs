/*
 * Bit flags that choose which sync timestamps the registry history upsert sets.
 */
using System;

namespace Fennotor.Sync.MWW.History
{
    [Flags]
    public enum UpdateRegistryHistoryOptions
    {
        None = 0,
        SetDownloadedAt = 1 << 1,
        SetUploadedAt = 1 << 2
    }
}
