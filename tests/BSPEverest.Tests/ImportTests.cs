/*
 * Exercises the plug-in's ImportTransactions through the PluginTest helpers, which connect each
 * test to its own copy of DEMO.xml and hand back the ResponseData element.
 */
using System.Linq;
using System.Xml;
using Xunit;

namespace BSPEverest.Tests
{
    public class ImportTests : PluginTest
    {
        [Fact]
        public void Import_KeysOfAllFourKinds_EachComeBackAsTheirOwnTransaction()
        {
            Connect();

            XmlNode xmlData = Import("09-9001", "02-3001", "02-3002", "88-5001", "99-9001");

            // Transactions come back in the order the keys were given, and each TransactionID must
            // equal the DocumentNo of the document it wraps.
            Assert.Equal(new[] { "09-9001", "02-3001", "02-3002", "88-5001", "99-9001" }, Texts(xmlData, "Transactions/Transaction/@TransactionKey"));
            Assert.All(xmlData.SelectNodes("Transactions/Transaction").Cast<XmlElement>(), x => Assert.Equal(x.GetAttribute("TransactionID"), x.FirstChild["DocumentNo"].InnerText));
            Assert.Equal(new[] { "SalesDocument", "PurchaseDocument", "PurchaseDocument", "SalesDocument", "SalesDocument" }, xmlData.SelectNodes("Transactions/Transaction/*").Cast<XmlNode>().Select(x => x.Name));
            // ResponseStatus sits beside ResponseData, so ParentNode reaches it; one Status is
            // expected per key, five here.
            Assert.Equal(5, xmlData.ParentNode.SelectNodes("ResponseStatus/Status").Count);
        }

        [Fact]
        public void Import_Invoice_CarriesItsAddressesWithSplitLines_AndItsTracking()
        {
            Connect();

            XmlNode xmlInvoice = Import("09-9001").SelectSingleNode("//SalesDocument");

            Assert.Equal(new[] { "Acme Retail", "100 Main Street", "Suite 4" }, Texts(xmlInvoice, "ContactAddress/Address/AddressInfo/*[self::Company or self::Address1 or self::Address2]"));
            Assert.Equal(new[] { "5 Dock Road", "Gate B", "Bay 7" }, Texts(xmlInvoice, "ShipToAddress/Address/AddressInfo/*[self::Address1 or self::Address2 or self::Address3]"));
            // No AddressInfo may keep a single Address element; its lines are expected as
            // Address1, Address2 and Address3 instead.
            Assert.Empty(xmlInvoice.SelectNodes("*/Address/AddressInfo/Address"));
            Assert.Equal(new[] { "1Z-0001" }, Texts(xmlInvoice, "Tracking/Shipment/ShipmentTrackingNo"));
        }
    }
}
