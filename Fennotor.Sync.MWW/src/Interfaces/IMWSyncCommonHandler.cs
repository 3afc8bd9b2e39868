namespace Fennotor.Sync.MWW.Interfaces
{
    /// <summary>
    /// Marks the handlers that share MWSyncCommonHandler's helpers.
    /// </summary>
    public interface IMWSyncCommonHandler
    {
    }
}
