/*
 * Builds transaction XML as strings, sends them together in one export request and reads back each
 * ResponseStatus as a "severity|message|key" string, so one test can compare every status in
 * order. Most tests then check side effects by importing the created document or by listing
 * transactions or addresses. The helpers nest: ConvertPurchase wraps Items output, and
 * AdvanceShipNotice wraps both. Export connects first, so each test starts from a connected
 * plugin.
 */
using System.Linq;
using System.Xml;
using Xunit;

namespace BSPEverest.Tests
{
    public class ExportTests : PluginTest
    {
        /// <summary>
        /// Naming an existing ship-to code makes the order reuse that address, so no new address is
        /// created. SalesOrder_WithShipToCode_UsesIt checks this by still counting three addresses.
        /// </summary>
        private const string SHIPTO_CODE = "<ShipToCode>2</ShipToCode>";

        /// <summary>
        /// sShipTo is raw XML, either SHIPTO_CODE or the output of NewShipTo. sElement renames only
        /// the root element, while its NewName attribute always stays "Transaction". Every order
        /// carries the same single line item.
        /// </summary>
        private static string SalesOrder(string sCustomer, string sCustomerPO, string sShipTo, string sElement = "Transaction")
        {
            return $"<{sElement} NewName=\"Transaction\" TransactionType=\"Sales Order\"><SalesDocument><CustomerCode>{sCustomer}</CustomerCode><CustomerPONo>{sCustomerPO}</CustomerPONo>{sShipTo}"
                + $"<LineItems><LineItem><ItemCode>BOLT-10</ItemCode><Quantity>5</Quantity><Price>0.25</Price></LineItem></LineItems></SalesDocument></{sElement}>";
        }

        private static string NewShipTo(string sCompany)
        {
            // The address text holds an encoded CR LF between its two lines, so the export has to
            // split it. The first test expects "77 Harbor Way" as Address1 and "Unit 3" as
            // Address2.
            return $"<ShipToAddress><Address><AccountCode>ACME</AccountCode><AddressInfo><Company>{sCompany}</Company><Address>77 Harbor Way&#13;&#10;Unit 3</Address><City>Peoria</City></AddressInfo></Address></ShipToAddress>";
        }

        /// <summary>
        /// sContent is inserted raw after the document types. The optional PurchaseConversion flag
        /// is passed through it together with the converted items.
        /// </summary>
        private static string ConvertPurchase(string sTransactionType, string sPurchaseOrder, string sContent)
        {
            return $"<Transaction TransactionType=\"{sTransactionType}\"><ConvertPurchase><AccountID>NORTH</AccountID><DocumentNo>{sPurchaseOrder}</DocumentNo><SourceDocType>2</SourceDocType><DestinationDocType>3</DestinationDocType>{sContent}</ConvertPurchase></Transaction>";
        }

        private static string Items(params (int nSequence, int nQuantity)[] items)
        {
            // Each tuple becomes one converted item in bin MAIN. For example, Items((1, 50), (2,
            // 40)) yields sequences 1 and 2 with quantities 50 and 40, and the invoice tests
            // expect these as its line quantities.
            return "<ConvertedItems>" + string.Concat(items.Select(i => $"<ConvertedItem><Sequence>{i.nSequence}</Sequence><StockUnits><StockUnit><Quantity><StockBinCode>MAIN</StockBinCode><AttachQuantity>{i.nQuantity}</AttachQuantity></Quantity></StockUnit></StockUnits></ConvertedItem>")) + "</ConvertedItems>";
        }

        private static string AdvanceShipNotice(string sPurchaseOrder)
        {
            // Each of the two packs holds one item, 30 of sequence 1 and 20 of sequence 2. The
            // test expects the invoice to carry both lines, so every pack must be converted and
            // not only the first.
            return ConvertPurchase("Advance Ship Notice", sPurchaseOrder, "<Shipment><ShipmentTrackingNo>1Z-0042</ShipmentTrackingNo><Pack>" + Items((1, 30)) + "</Pack><Pack>" + Items((2, 20)) + "</Pack></Shipment>");
        }

        /// <summary>
        /// Exports the transactions in one request and answers its statuses as "severity|message|key".
        /// </summary>
        private string[] Export(bool bCheckDuplicatePO, params string[] transactions)
        {
            Connect();
            // The transactions are concatenated with no separator or wrapper. The bool goes in as
            // "True" or "False".
            XmlNode xmlResponse = Plugin.ExportTransactions(Request(("CHECKDUPPONUMBER", bCheckDuplicatePO.ToString()), ("EXPORTDATA", string.Concat(transactions))));
            // GetAttribute returns an empty string for a missing attribute, which is why
            // conversion messages end in "|" with no key.
            return xmlResponse.SelectNodes("//ResponseStatus/Status").Cast<XmlElement>().Select(x => $"{x.GetAttribute("StatusSeverity")}|{x.GetAttribute("StatusMessage")}|{x.GetAttribute("TransactionKey")}").ToArray();
        }

        [Fact]
        public void SalesOrder_WithoutShipToCode_FirstCreatesItsShipToAddress()
        {
            Assert.Equal(new[] { "Info|Status OK|08-5003" }, Export(false, SalesOrder("ACME", "N-1", NewShipTo("Acme Outlet"))));

            XmlNode xmlOrder = Import("88-5003").SelectSingleNode("//SalesDocument");
            // The test expects the newly created ship-to address to receive code 4.
            Assert.Equal("4", xmlOrder["ShipToCode"].InnerText);
            Assert.Equal(new[] { "Acme Outlet", "77 Harbor Way", "Unit 3" }, Texts(xmlOrder, "ShipToAddress/Address/AddressInfo/*[self::Company or self::Address1 or self::Address2]"));
        }

        [Fact]
        public void SalesOrder_WithShipToCode_UsesIt()
        {
            Assert.Equal(new[] { "Info|Status OK|08-5003" }, Export(false, SalesOrder("ACME", "N-1", SHIPTO_CODE)));

            Assert.Equal(new[] { "2" }, Texts(Import("88-5003"), "//SalesDocument/ShipToCode"));
            Assert.Equal(3, Plugin.GetAddressList(Request()).SelectNodes("//ADDRESS").Count);
        }

        [Fact]
        public void Invoice_WithPurchaseConversion_ConvertsThePurchaseOrderAndTheLinkedSalesOrder()
        {
            string[] statuses = Export(false, ConvertPurchase("Invoice", "3001", "<PurchaseConversion>YES</PurchaseConversion>" + Items((1, 50), (2, 40))));

            // The sales order conversion status comes before the invoice's own status, and it has
            // no key.
            Assert.Equal(new[] { "Info|Sales order 5001 converted to sales invoice 9002|", "Info|Status OK|1" }, statuses);
            Assert.Equal(new[] { "50", "40" }, Texts(Import("09-9002"), "//LineItem/Quantity"));
        }

        [Fact]
        public void Invoice_WhosePurchaseOrderLinesNameTwoSalesOrders_WarnsAndConvertsNoSalesOrder()
        {
            // Editing the company data gives the two purchase order lines different sales orders.
            // The export then warns and creates no invoice 09-9002, yet it still reports the
            // purchase invoice as OK.
            EditCompany("<Price>0.08</Price><SO>5001</SO>", "<Price>0.08</Price><SO>5002</SO>");

            string[] statuses = Export(false, ConvertPurchase("Invoice", "3001", "<PurchaseConversion>YES</PurchaseConversion>" + Items((1, 50), (2, 40))));

            Assert.Equal(new[] { "Warning|Multiple sales orders linked from purchase order; only one SO can be linked from a PO to convert on export|", "Info|Status OK|1" }, statuses);
            Assert.DoesNotContain("09-9002", Texts(Plugin.GetTransactionList(Request()), "//TransactionKey"));
        }

        [Fact]
        public void AdvanceShipNotice_ConvertsEveryPack_TracksTheSalesOrder_AndInvoicesIt()
        {
            string[] statuses = Export(false, AdvanceShipNotice("3001"));

            Assert.Equal(new[] { "Info|Sales order 5001 converted to sales invoice 9002|", "Info|Status OK|1" }, statuses);
            Assert.Equal(new[] { "1Z-0042" }, Texts(Import("88-5001"), "//Shipments/Shipment/ShipmentTrackingNo"));
            XmlNode xmlInvoice = Import("09-9002");
            Assert.Equal(new[] { "30", "20" }, Texts(xmlInvoice, "//LineItem/Quantity"));
            Assert.Equal(new[] { "1Z-0042" }, Texts(xmlInvoice, "//Tracking/Shipment/ShipmentTrackingNo"));
        }

        [Fact]
        public void DuplicateCustomerPO_IsRefusedWithAnErrorStatus()
        {
            // PO-7001 is already the customer PO on sales order 88-5001, so with the duplicate
            // check on the order is refused and 88-5003 is never created.
            Assert.Equal(new[] { "Error|Duplicate Purchase Order Number PO-7001|" }, Export(true, SalesOrder("ACME", "PO-7001", SHIPTO_CODE)));

            Assert.DoesNotContain("88-5003", Texts(Plugin.GetTransactionList(Request()), "//TransactionKey"));
        }

        [Fact]
        public void EverestError_BecomesAnErrorStatus_AndTheNextTransactionStillRuns()
        {
            string[] statuses = Export(false, SalesOrder("NOPE", "N-1", SHIPTO_CODE), SalesOrder("ACME", "N-2", SHIPTO_CODE));

            // The Everest error text and code become the message of the first status. The second
            // order still runs and takes 5003, which shows that the failed order used no number.
            Assert.Equal(new[] { "Error|Customer not found: NOPE, Everest Error Code: 3|", "Info|Status OK|08-5003" }, statuses);
        }

        [Fact]
        public void RenameMe_TransactionIsRenamedBeforeTheExport()
        {
            // A root element named RenameMe must be renamed to Transaction before the export, or
            // it would not be accepted as a sales order.
            Assert.Equal(new[] { "Info|Status OK|08-5003" }, Export(false, SalesOrder("ACME", "N-1", SHIPTO_CODE, "RenameMe")));
        }

        [Fact]
        public void SeveralSalesOrders_AreEachExportedFromTheirOwnData_WithAllStatuses()
        {
            // BOLT has B-88 and ACME has PO-7001: read from the wrong transaction, either PO is a duplicate.
            string[] statuses = Export(true, SalesOrder("ACME", "B-88", NewShipTo("First Outlet")), SalesOrder("BOLT", "PO-7001", SHIPTO_CODE), SalesOrder("ACME", "N-3", NewShipTo("Third Outlet")));

            // The keys run from 5003 to 5005 in request order, so each status matches its own
            // transaction.
            Assert.Equal(new[] { "Info|Status OK|08-5003", "Info|Status OK|08-5004", "Info|Status OK|08-5005" }, statuses);
            Assert.Equal(new[] { "First Outlet" }, Texts(Import("88-5003"), "//ShipToAddress//Company"));
            Assert.Equal(new[] { "Third Outlet" }, Texts(Import("88-5005"), "//ShipToAddress//Company"));
        }

        [Fact]
        public void TwoInvoices_EachConvertTheirOwnPurchaseOrder_WithTheirOwnConversionFlag()
        {
            string[] statuses = Export(false, ConvertPurchase("Invoice", "3002", Items((1, 100))), ConvertPurchase("Invoice", "3001", "<PurchaseConversion>YES</PurchaseConversion>" + Items((1, 50))));

            // Only the second invoice sets the conversion flag. It alone reports a sales order
            // conversion, and the two invoices get keys 1 and 2.
            Assert.Equal(new[] { "Info|Status OK|1", "Info|Sales order 5001 converted to sales invoice 9002|", "Info|Status OK|2" }, statuses);
        }
    }
}
