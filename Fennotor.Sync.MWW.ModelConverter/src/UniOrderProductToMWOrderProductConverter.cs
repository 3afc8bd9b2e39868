/*
 * Maps Uni order lines to MobileWorker order products, keyed by an external id made from the
 * tracking id and company number. It also builds the id-only model needed to delete a line, and it
 * can replace a missing storage id with a configured default.
 */
using Fennotor.Sync.MWW.Data.UniModels;
using Fennotor.Sync.MWW.Helpers;
using MWIntegration.Model;
using MWIntegration.Model.Models;
using System;
using System.Data;

namespace Fennotor.Sync.MWW.ModelConverter
{
    public class UniOrderProductToMWOrderProductConverter
    {
        string _companyNumber;
        string _companyId;
        int? _defaultOrderProductStorage;
        int? _employeeNumber;

        public UniOrderProductToMWOrderProductConverter(
            string companyNumber, string companyId, int? defaultOrderProductStorage, int? employeeNumber)
        {
            _companyNumber = companyNumber;
            _companyId = companyId;
            _defaultOrderProductStorage = defaultOrderProductStorage;
            _employeeNumber = employeeNumber;
        }

        /// <summary>
        /// Every converted product is marked as exported and active. Storage is not set here.
        /// </summary>
        public OrderProductModel Convert(UniOrderProductModel uniOrderProduct)
        {
            OrderProductModel converted = new OrderProductModel()
            {
                ProductExtId = HelpFunctions.MakeExtId(uniOrderProduct.TrackingID, _companyNumber),
                Name = uniOrderProduct.varenavn1,
                Description = uniOrderProduct.Varetekst,
                Amount = uniOrderProduct.Antall,
                Unit = uniOrderProduct.enhet,
                IsExported = true,
                IsActive = true
            };

            return converted;
        }

        /// <summary>
        /// Only ProductExtId is set, built from the row's "TrackingID" column read as a string.
        /// </summary>
        public OrderProductModel ConvertForDelete(DataRow drItem)
        {
            OrderProductModel model = new OrderProductModel()
            {
                ProductExtId = HelpFunctions.MakeExtId(drItem.Field<string>("TrackingID"), _companyNumber)
            };

            return model;
        }

        /// <summary>
        /// A null or negative storage id is replaced by the default only when the default is zero
        /// or more. For example, null with a default of 3 gives 3, while -1 with no default stays
        /// -1.
        /// </summary>
        int? NormalizeStorageId(int? storageId)
        {
            if (storageId.GetValueOrDefault(-1) < 0 && _defaultOrderProductStorage.GetValueOrDefault(-1) >= 0)
            {
                storageId = _defaultOrderProductStorage;
            }

            return storageId;
        }
    }
}
