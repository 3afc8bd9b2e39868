/*
 * Mutable success flag plus a message describing a process outcome.
 */
namespace Fennotor.Sync.MWW.Global
{
  public  class ProccesResult
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
    }
}
