// Stand-in for the Everest SDK, not Everest itself: only the types and members that
// src/BSPEverest.cs calls, each doing its work on the in-memory company that Store keeps.
// Every call but Open takes the session id first; the bool arguments are taken and not used.
using System;
using System.Linq;
using System.Xml;

namespace EverestAPI
{
    public static class EverestConsts
    {
        public enum enumDocumentTypes
        {
            dtPurchaseOrder = 2,
            dtSalesOrder = 8,
            dtSalesInvoice = 9
        }

        public enum enumAddressTypes
        {
            atCustomerShipping
        }
    }

    public class eoSession
    {
        public string Open(string sServer, string sCompany, string sUser, string sPassword, DateTime dtDate, string sWebsite, string sJurisdiction, string sDepartment)
        {
            return Store.Open(sServer, sCompany, sUser, sPassword);
        }

        public void Close(string sSessionId)
        {
            Store.Close(sSessionId);
        }
    }

    public class eoCustomer
    {
        public string List(string sSessionId, string sQuery)
        {
            return Store.Run(sSessionId, xCompany => Store.ListRecords(xCompany, "Customer", "Customer", sQuery));
        }
    }

    public class eoVendor
    {
        public string List(string sSessionId, string sQuery)
        {
            return Store.Run(sSessionId, xCompany => Store.ListRecords(xCompany, "Vendor", "Vendor", sQuery));
        }
    }

    public class eoItems
    {
        public string List(string sSessionId, string sQuery)
        {
            return Store.Run(sSessionId, xCompany => Store.ListRecords(xCompany, "Item", "Item", sQuery));
        }
    }

    public class eoAddress
    {
        public string List(string sSessionId, string sQuery)
        {
            return Store.Run(sSessionId, xCompany => Store.ListRecords(xCompany, "Address", "ADDRESS", sQuery));
        }

        /// <summary>
        /// Stores the address under a new AddressCode and answers the stored Address.
        /// </summary>
        public string Create(string sSessionId, string sAddress, EverestConsts.enumAddressTypes type, bool bFlag)
        {
            return Store.Run(sSessionId, xCompany =>
            {
                XmlElement xAddress = Store.Import(xCompany, sAddress);
                Store.SetChild(xAddress, "AddressType", type.ToString());
                Store.SetChild(xAddress, "AddressCode", Store.NextNumber(Store.Children(xCompany, "Address").Select(x => Store.Text(x, "AddressCode"))));
                return xCompany.AppendChild(xAddress).OuterXml;
            });
        }

        public string Retrieve(string sSessionId, string sAddressCode)
        {
            return Store.Run(sSessionId, xCompany => Store.Find(xCompany, "Address", "AddressCode", sAddressCode).OuterXml);
        }
    }

    public class eoPurchaseDocument
    {
        public string List(string sSessionId, EverestConsts.enumDocumentTypes type, string sQuery)
        {
            return Store.Run(sSessionId, xCompany => Store.ListDocuments(xCompany, type, sQuery));
        }

        public string Retrieve(string sSessionId, EverestConsts.enumDocumentTypes type, string sDocumentNo)
        {
            return Store.Run(sSessionId, xCompany => Store.Document(xCompany, Store.Code(type), sDocumentNo).OuterXml);
        }

        /// <summary>
        /// Creates a purchase document of DestinationDocType for the purchase order's vendor, with
        /// the order lines named by each ConvertedItem's Sequence at its AttachQuantity.
        /// </summary>
        public string ConvertEx(string sSessionId, string sConvertPurchase, bool bFlag)
        {
            return Store.Run(sSessionId, xCompany =>
            {
                XmlElement xConvert = Store.Import(xCompany, sConvertPurchase);
                XmlElement xOrder = Store.Document(xCompany, Store.Code(EverestConsts.enumDocumentTypes.dtPurchaseOrder), Store.Text(xConvert, "DocumentNo"));
                XmlElement xDocument = xCompany.OwnerDocument.CreateElement("PurchaseDocument");
                xDocument.AppendChild(xOrder["VendorCode"].CloneNode(true));
                XmlNode xLines = xDocument.AppendChild(xCompany.OwnerDocument.CreateElement("LineItems"));
                foreach (XmlElement xItem in xConvert.SelectNodes("ConvertedItems/ConvertedItem"))
                {
                    XmlElement xLine = (XmlElement)Store.Line(xOrder, Store.Text(xItem, "Sequence")).CloneNode(true);
                    Store.SetChild(xLine, "Quantity", xItem.SelectSingleNode("StockUnits/StockUnit/Quantity/AttachQuantity")?.InnerText);
                    xLines.AppendChild(xLine);
                }
                return Store.AddDocument(xCompany, Store.Text(xConvert, "DestinationDocType"), xDocument);
            });
        }
    }

    public class eoManualDocument
    {
        public string List(string sSessionId, EverestConsts.enumDocumentTypes type, string sQuery)
        {
            return Store.Run(sSessionId, xCompany => Store.ListDocuments(xCompany, type, sQuery));
        }

        public string Retrieve(string sSessionId, EverestConsts.enumDocumentTypes type, string sDocumentNo)
        {
            return Store.Run(sSessionId, xCompany => Store.Document(xCompany, Store.Code(type), sDocumentNo).OuterXml);
        }
    }

    public interface IeoSalesDocument
    {
        string Convert(string sSessionId, EverestConsts.enumDocumentTypes type, string sDocumentNo, bool bFlag, string sConvertLineItems);
    }

    public class eoSalesDocument : IeoSalesDocument
    {
        public string List(string sSessionId, EverestConsts.enumDocumentTypes type, string sQuery)
        {
            return Store.Run(sSessionId, xCompany => Store.ListDocuments(xCompany, type, sQuery));
        }

        /// <summary>
        /// Stores the document for an existing customer, numbering the lines that have no Sequence.
        /// </summary>
        public string Create(string sSessionId, EverestConsts.enumDocumentTypes type, string sSalesDocument, bool bFlag)
        {
            return Store.Run(sSessionId, xCompany =>
            {
                XmlElement xDocument = Store.Import(xCompany, sSalesDocument);
                Store.Find(xCompany, "Customer", "Account", Store.Text(xDocument, "CustomerCode"));
                foreach (XmlElement xLine in xDocument.SelectNodes("LineItems/LineItem"))
                {
                    if (string.IsNullOrEmpty(Store.Text(xLine, "Sequence")))
                    {
                        Store.SetChild(xLine, "Sequence", Store.NextNumber(xDocument.SelectNodes("LineItems/LineItem/Sequence").Cast<XmlNode>().Select(x => x.InnerText)));
                    }
                }
                return Store.AddDocument(xCompany, Store.Code(type), xDocument);
            });
        }

        /// <summary>
        /// Sets each committed line's quantity (AttachQuantity) and bin (StockBinCode).
        /// </summary>
        public string CommitQuantity(string sSessionId, string sCommitQuantity, bool bFlag)
        {
            return Store.Run(sSessionId, xCompany =>
            {
                XmlElement xCommit = Store.Import(xCompany, sCommitQuantity);
                XmlElement xOrder = Store.Document(xCompany, Store.Text(xCommit, "DocumentType"), Store.Text(xCommit, "DocumentNo"));
                foreach (XmlElement xItem in xCommit.SelectNodes("CommittedItems/CommittedItem"))
                {
                    XmlElement xLine = Store.Line(xOrder, Store.Text(xItem, "Sequence"));
                    Store.SetChild(xLine, "AttachQuantity", xItem.SelectSingleNode(".//AttachQuantity")?.InnerText);
                    Store.SetChild(xLine, "StockBinCode", xItem.SelectSingleNode(".//StockBinCode")?.InnerText);
                }
                return xOrder.OuterXml;
            });
        }

        /// <summary>
        /// Creates a sales invoice from the listed lines at their committed quantities, with the
        /// order's customer, PO, ship-to, contact and shipments.
        /// </summary>
        string IeoSalesDocument.Convert(string sSessionId, EverestConsts.enumDocumentTypes type, string sDocumentNo, bool bFlag, string sConvertLineItems)
        {
            return Store.Run(sSessionId, xCompany =>
            {
                XmlElement xOrder = Store.Document(xCompany, Store.Code(type), sDocumentNo);
                XmlElement xInvoice = xCompany.OwnerDocument.CreateElement("SalesDocument");
                foreach (string sName in new[] { "CustomerCode", "CustomerPONo", "ShipToCode", "ContactCode", "Shipments" })
                {
                    if (xOrder[sName] != null)
                    {
                        xInvoice.AppendChild(xOrder[sName].CloneNode(true));
                    }
                }
                XmlNode xLines = xInvoice.AppendChild(xCompany.OwnerDocument.CreateElement("LineItems"));
                foreach (XmlNode xSequence in Store.Import(xCompany, sConvertLineItems).SelectNodes("Sequence"))
                {
                    XmlElement xLine = (XmlElement)Store.Line(xOrder, xSequence.InnerText).CloneNode(true);
                    Store.SetChild(xLine, "Quantity", Store.Text(xLine, "AttachQuantity") ?? throw Store.Error("Line " + xSequence.InnerText + " has no committed quantity", 7));
                    xLines.AppendChild(xLine);
                }
                return Store.AddDocument(xCompany, Store.Code(EverestConsts.enumDocumentTypes.dtSalesInvoice), xInvoice);
            });
        }

        public string GetCartonDetails(string sSessionId, EverestConsts.enumDocumentTypes type, string sDocumentNo)
        {
            return Store.Run(sSessionId, xCompany => Store.Document(xCompany, Store.Code(type), sDocumentNo).OuterXml);
        }
    }

    public class eoShipmentTracking
    {
        /// <summary>
        /// Records the shipment on the document.
        /// </summary>
        public string Add(string sSessionId, EverestConsts.enumDocumentTypes type, string sDocumentNo, string sShipment, bool bFlag)
        {
            return Store.Run(sSessionId, xCompany =>
            {
                XmlElement xDocument = Store.Document(xCompany, Store.Code(type), sDocumentNo);
                XmlNode xShipments = xDocument["Shipments"] ?? xDocument.AppendChild(xCompany.OwnerDocument.CreateElement("Shipments"));
                return xShipments.AppendChild(Store.Import(xCompany, sShipment)).OuterXml;
            });
        }

        /// <summary>
        /// The last shipment recorded on the document, or null when it has none.
        /// </summary>
        public string Get(string sSessionId, EverestConsts.enumDocumentTypes type, string sDocumentNo)
        {
            return Store.Run(sSessionId, xCompany => Store.Document(xCompany, Store.Code(type), sDocumentNo).SelectNodes("Shipments/Shipment").Cast<XmlNode>().LastOrDefault()?.OuterXml);
        }
    }
}
