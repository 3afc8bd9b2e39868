/*
 * Chooses which product fields make up order line text; values start at 1.
 */
using System;

namespace Fennotor.Sync.MWW.Global.Enum
{
  public  enum OrderLineTextSource
    {
        Description=1,
        ProductName,
        ProductNameAndDescription
    }
}
