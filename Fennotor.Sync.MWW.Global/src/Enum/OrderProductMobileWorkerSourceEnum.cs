using System;

namespace Fennotor.Sync.MWW.Global.Enum
{
  public enum OrderProductMobileWorkerSourceEnum
    {
        OrderProduct, //Order, OrderProduct, Employee
        ProductRegistration,//Order, ProductRegistration (where OrderProductID in OrderProduct with Type = 'MobileWorkerProduct' is found), Employee
        ProductRegistrationV2, //Order, ProductRegistration (where  OrderProductMWTab is found), Employee
        PurchaseOrder
    }
}
