/*
 * Two order number styles with explicit values 1 and 2; none is zero.
 */
using System;

namespace Fennotor.Sync.MWW.Global.Enum
{
  public enum OrderNumberStyle
    {
        Standard=1,
        Contracting=2
    }
}
