/*
 * Checks the plugin's read-side calls: the connect answer, the partner, address, item and
 * transaction lists with their name, number and date filters, a refused login, and the password
 * masking in the log file. Each test connects through the shared base class. It then calls one
 * plugin method with a request built from name and value pairs, and reads the answer with XPath
 * through Texts.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace BSPEverest.Tests
{
    public class ListTests : PluginTest
    {
        [Fact]
        public void Connect_AnswersConnection_AndDisconnectLeavesTheSettingsForTheNextCall()
        {
            XmlNode xmlResponse = Connect();
            // GetPartnerList still answers after Disconnect with no new Connect, which shows the
            // connection settings are kept between calls.
            Plugin.Disconnect();

            Assert.Equal("<ResponseData Mode=\"Xml\"><Connection /></ResponseData>", xmlResponse["ResponseData"].OuterXml);
            Assert.Equal(new[] { "ACME", "BOLT" }, Texts(Plugin.GetPartnerList(Request()), "//Customer/Account"));
        }

        [Fact]
        public void PartnerList_ListsCustomersByDefault_AndVendorsWhenAsked()
        {
            Connect();

            Assert.Equal(new[] { "Acme Retail", "Bolt Hardware" }, Texts(Plugin.GetPartnerList(Request()), "//List/Customer/AccountName"));
            // A PARTNERTYPE of vendor switches the list from Customer elements to Vendor elements.
            Assert.Equal(new[] { "NORTH", "ZEPHYR" }, Texts(Plugin.GetPartnerList(Request(("PARTNERTYPE", "vendor"))), "//List/Vendor/Account"));
        }

        [Fact]
        public void AddressList_FiltersOnCompany_HeadsWithThePartnerType_AndSplitsEachAddressIntoNumberedLines()
        {
            Connect();

            XmlNode xmlList = Plugin.GetAddressList(Request(("MATCHNAME.CRITERIA", "Contains"), ("MATCHNAME.VALUE", "warehouse")))["ResponseData"]["List"];

            // The list begins with an element named after the partner type before any ADDRESS
            // entries.
            Assert.Equal("CUSTOMER", xmlList.FirstChild.Name);
            Assert.Equal(new[] { "2" }, Texts(xmlList, "ADDRESS/AddressCode"));
            // The XPath picks the numbered address lines and skips AddressCode. One stored address
            // yields three lines, and the next assert checks that no unsplit Address element
            // remains.
            Assert.Equal(new[] { "5 Dock Road", "Gate B", "Bay 7" }, Texts(xmlList, "ADDRESS/*[starts-with(name(), 'Address') and name() != 'AddressCode']"));
            Assert.Empty(xmlList.SelectNodes("ADDRESS/Address"));
        }

        [Fact]
        public void ItemList_FiltersOnCode()
        {
            Connect();

            // The range N to Z keeps NUT-10 and WASHER-10 and drops the item codes outside it.
            XmlNode xmlResponse = Plugin.GetItemList(Request(("MATCHNAME.CRITERIA", "Range"), ("MATCHNAME.RANGEFROM", "N"), ("MATCHNAME.RANGETO", "Z")));

            Assert.Equal(new[] { "NUT-10", "WASHER-10" }, Texts(xmlResponse, "//List/Item/Code"));
        }

        [Fact]
        public void TransactionList_All_ListsEveryKindOfKey()
        {
            Connect();

            XmlNode xmlResponse = Plugin.GetTransactionList(Request(("DOCUMENTTYPE", "All")));

            // DOCUMENTTYPE All returns keys of every prefix, in this order.
            Assert.Equal(new[] { "02-3001", "02-3002", "09-9001", "88-5001", "88-5002", "99-9001" }, Texts(xmlResponse, "//Transactions/Transactions/TransactionKey"));
            Assert.Equal(new[] { "35.00", "PO-7001" }, Texts(xmlResponse, "//Transactions[TransactionKey='88-5001']/*[self::TransactionAmount or self::CustomerPONo]"));
        }

        /// <summary>
        /// "olt" is contained only in BOLT. The range B to Z drops ACME, and the range from empty
        /// to B keeps only ACME, so the test expects an empty bound to leave that end open.
        /// </summary>
        [Theory]
        [InlineData("Contains", "olt", "", "", "BOLT")]
        [InlineData("Range", "", "B", "Z", "BOLT")]
        [InlineData("Range", "", "", "B", "ACME")]
        public void NameFilters_NarrowTheList(string sCriteria, string sValue, string sFrom, string sTo, string sExpected)
        {
            Connect();

            XmlNode xmlResponse = Plugin.GetPartnerList(Request(("MATCHNAME.CRITERIA", sCriteria), ("MATCHNAME.VALUE", sValue), ("MATCHNAME.RANGEFROM", sFrom), ("MATCHNAME.RANGETO", sTo)));

            Assert.Equal(new[] { sExpected }, Texts(xmlResponse, "//Customer/Account"));
        }

        [Fact]
        public void DocumentNumberAndDateFilters_NarrowTheTransactionList()
        {
            Connect();

            XmlNode xmlNumbers = Plugin.GetTransactionList(Request(("DOCUMENTTYPE", "Purchase Order"), ("DOCUMENTNUMBER.RANGEFROM", "3002"), ("DOCUMENTNUMBER.RANGETO", "10000")));
            // With no DOCUMENTTYPE the date filter spans document kinds, returning both a purchase
            // order and a sales order.
            XmlNode xmlDates = Plugin.GetTransactionList(Request(("DOCUMENTDATE.STARTDATE", "2026-11-01"), ("DOCUMENTDATE.ENDDATE", "2026-11-10")));

            Assert.Equal(new[] { "02-3002" }, Texts(xmlNumbers, "//TransactionKey"));
            Assert.Equal(new[] { "02-3001", "88-5001" }, Texts(xmlDates, "//TransactionKey"));
        }

        [Fact]
        public void RefusedLogin_RaisesTheEverestErrorFromConnect()
        {
            // A refused login surfaces as a plain Exception whose message carries the Everest
            // error code.
            Exception ex = Assert.Throws<Exception>(() => Connect("wrong"));

            Assert.Equal("Invalid user name or password, Everest Error Code: 2", ex.Message);
        }

        [Fact]
        public void Password_NeverReachesTheLog()
        {
            // A random password cannot appear in the log by chance. Swapping it into the company
            // data lets Connect succeed with it.
            string sPassword = Guid.NewGuid().ToString("N");
            EditCompany("Password=\"demo\"", $"Password=\"{sPassword}\"");

            Connect(sPassword);
            Plugin.GetPartnerList(Request(("EVERESTPASSWORD", sPassword)));

            // The log is opened with FileShare.ReadWrite so it can be read even while the plugin
            // still has it open for writing.
            using (StreamReader reader = new StreamReader(new FileStream(Path.Combine(Path.GetTempPath(), "BSPEverest.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string sLog = reader.ReadToEnd();
                Assert.Contains("Everest Password\">********<", sLog);
                Assert.DoesNotContain(sPassword, sLog);
            }
        }

        [Fact]
        public void ParameterValues_AnswerNothing()
        {
            // GetParameterValues returns null for any request.
            Assert.Null(Plugin.GetParameterValues(Request()));
        }
    }
}
