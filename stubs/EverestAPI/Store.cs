// Stand-in for the Everest SDK, not Everest itself: a small working replacement written from the
// calls that src/BSPEverest.cs makes. This file keeps each company in memory, loaded once per
// process from its company file <server>/<company>.xml (never written back), with the sessions
// opened on it, and does the lookups, lists and numbering that the eo classes share. One lock
// guards the companies and sessions, because the plug-in may be called from several threads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;

namespace EverestAPI
{
    internal static class Store
    {
        private static readonly object _Lock = new object();
        private static readonly Dictionary<string, XmlElement> _Companies = new Dictionary<string, XmlElement>();
        private static readonly Dictionary<string, XmlElement> _Sessions = new Dictionary<string, XmlElement>();

        #region Sessions
        /// <summary>
        /// Returns a new session id, or ERRORDETAILS XML for a missing company file or a bad login.
        /// </summary>
        internal static string Open(string sServer, string sCompany, string sUser, string sPassword)
        {
            lock (_Lock)
            {
                string sFile = Path.GetFullPath(Path.Combine(sServer ?? string.Empty, sCompany + ".xml"));
                if (!_Companies.TryGetValue(sFile, out XmlElement xCompany))
                {
                    if (!File.Exists(sFile))
                    {
                        return "<ERRORDETAILS><ERRORMESSAGE>" + SecurityElement.Escape("Company file not found: " + sFile) + "</ERRORMESSAGE><ERRORCODE>1</ERRORCODE></ERRORDETAILS>";
                    }
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.Load(sFile);
                    xCompany = _Companies[sFile] = xDoc.DocumentElement;
                }
                if (!Children(xCompany, "User").Any(x => x.GetAttribute("Name") == sUser && x.GetAttribute("Password") == sPassword))
                {
                    return "<ERRORDETAILS><ERRORMESSAGE>Invalid user name or password</ERRORMESSAGE><ERRORCODE>2</ERRORCODE></ERRORDETAILS>";
                }
                string sId = Guid.NewGuid().ToString();
                _Sessions[sId] = xCompany;
                return sId;
            }
        }

        internal static void Close(string sSessionId)
        {
            lock (_Lock)
            {
                if (sSessionId != null)
                {
                    _Sessions.Remove(sSessionId);
                }
            }
        }

        /// <summary>
        /// Runs one SDK call on the session's company under the lock. An unknown session raises.
        /// </summary>
        internal static string Run(string sSessionId, Func<XmlElement, string> fCall)
        {
            lock (_Lock)
            {
                if (sSessionId == null || !_Sessions.TryGetValue(sSessionId, out XmlElement xCompany))
                {
                    throw Error("No open session: " + sSessionId, 10);
                }
                return fCall(xCompany);
            }
        }

        /// <summary>
        /// The exception that every SDK call raises: its message is the Everest error XML.
        /// </summary>
        internal static Exception Error(string sWhy, int nCode)
        {
            return new Exception("<ErrorDetails><ErrorMessage>" + SecurityElement.Escape(sWhy) + "</ErrorMessage><ErrorCode>" + nCode + "</ErrorCode></ErrorDetails>");
        }
        #endregion

        #region Lookups
        internal static IEnumerable<XmlElement> Children(XmlElement x, string sName)
        {
            return x.ChildNodes.OfType<XmlElement>().Where(c => c.Name == sName);
        }

        internal static string Text(XmlElement x, string sName)
        {
            return x[sName]?.InnerText;
        }

        internal static string Code(EverestConsts.enumDocumentTypes type)
        {
            return ((int)type).ToString();
        }

        /// <summary>
        /// The company's record of that name whose key child holds the value; raises when none does.
        /// </summary>
        internal static XmlElement Find(XmlElement xCompany, string sName, string sKey, string sValue)
        {
            return Children(xCompany, sName).FirstOrDefault(x => Text(x, sKey) == sValue) ?? throw Error(sName + " not found: " + sValue, 3);
        }

        /// <summary>
        /// Sales and purchase documents of one DocumentType.
        /// </summary>
        internal static IEnumerable<XmlElement> Documents(XmlElement xCompany, string sType)
        {
            return xCompany.ChildNodes.OfType<XmlElement>().Where(x => (x.Name == "SalesDocument" || x.Name == "PurchaseDocument") && x.GetAttribute("DocumentType") == sType);
        }

        internal static XmlElement Document(XmlElement xCompany, string sType, string sDocumentNo)
        {
            return Documents(xCompany, sType).FirstOrDefault(x => Text(x, "DocumentNo") == sDocumentNo) ?? throw Error("Document " + sDocumentNo + " of type " + sType + " not found", 4);
        }

        internal static XmlElement Line(XmlElement xDocument, string sSequence)
        {
            return xDocument.SelectNodes("LineItems/LineItem").OfType<XmlElement>().FirstOrDefault(x => Text(x, "Sequence") == sSequence) ?? throw Error("Line " + sSequence + " not found on document " + Text(xDocument, "DocumentNo"), 5);
        }
        #endregion

        #region Changes
        /// <summary>
        /// Parses the caller's XML into an element of the company's document; it is not stored yet.
        /// </summary>
        internal static XmlElement Import(XmlElement xCompany, string sXml)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(sXml);
            return (XmlElement)xCompany.OwnerDocument.ImportNode(xDoc.DocumentElement, true);
        }

        /// <summary>
        /// Sets a child's text, adding the child first in its parent when there is none.
        /// </summary>
        internal static void SetChild(XmlElement x, string sName, string sValue)
        {
            (x[sName] ?? (XmlElement)x.PrependChild(x.OwnerDocument.CreateElement(sName))).InnerText = sValue;
        }

        internal static string NextNumber(IEnumerable<string> values)
        {
            return (values.Select(s => long.TryParse(s, out long n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString();
        }

        /// <summary>
        /// Stores a new document of the type under the highest number of its kind plus one, dated
        /// today when it has no date, and answers the stored document.
        /// </summary>
        internal static string AddDocument(XmlElement xCompany, string sType, XmlElement xDocument)
        {
            if (string.IsNullOrEmpty(Text(xDocument, "DocumentDate")))
            {
                SetChild(xDocument, "DocumentDate", DateTime.Today.ToString("yyyy-MM-dd"));
            }
            SetChild(xDocument, "DocumentNo", NextNumber(Documents(xCompany, sType).Where(x => x.Name == xDocument.Name).Select(x => Text(x, "DocumentNo"))));
            xDocument.SetAttribute("DocumentType", sType);
            return xCompany.AppendChild(xDocument).OuterXml;
        }
        #endregion

        #region Lists
        /// <summary>
        /// Answers a Query: a row per element that meets every condition, holding each selected
        /// column; a RowCount above 0 caps the rows.
        /// </summary>
        private static string List(string sQuery, string sRow, IEnumerable<XmlElement> elements, Func<XmlElement, string, string> fColumn)
        {
            XmlDocument xQuery = new XmlDocument();
            xQuery.LoadXml(sQuery);
            int.TryParse(xQuery.SelectSingleNode("Query/RowCount")?.InnerText, out int nRowCount);
            List<string> columns = xQuery.SelectNodes("Query/SelectColumns/SelectColumn").Cast<XmlNode>().Select(x => x.InnerText).ToList();
            List<XmlElement> conditions = xQuery.SelectNodes("Query/Conditions/Condition").OfType<XmlElement>().ToList();

            StringBuilder sb = new StringBuilder("<List>");
            foreach (XmlElement x in elements.Where(e => conditions.All(c => Matches(fColumn(e, Text(c, "Column")) ?? string.Empty, Text(c, "Operator"), Text(c, "Value")))).Take(nRowCount > 0 ? nRowCount : int.MaxValue))
            {
                XmlElement xRow = xQuery.CreateElement(sRow);
                foreach (string sColumn in columns)
                {
                    xRow.AppendChild(xQuery.CreateElement(sColumn)).InnerText = fColumn(x, sColumn) ?? string.Empty;
                }
                sb.Append(xRow.OuterXml);
            }
            return sb.Append("</List>").ToString();
        }

        /// <summary>
        /// Compares as numbers when both sides are numbers, as dates when both are dates, else as
        /// text ignoring case; lk is "contains", ignoring case.
        /// </summary>
        private static bool Matches(string sLeft, string sOperator, string sRight)
        {
            if (sOperator == "lk")
            {
                return sLeft.IndexOf(sRight, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            int nCompare;
            if (decimal.TryParse(sLeft, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal dLeft) && decimal.TryParse(sRight, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal dRight))
            {
                nCompare = dLeft.CompareTo(dRight);
            }
            else if (DateTime.TryParse(sLeft, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime tLeft) && DateTime.TryParse(sRight, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime tRight))
            {
                nCompare = tLeft.CompareTo(tRight);
            }
            else
            {
                nCompare = string.Compare(sLeft, sRight, StringComparison.OrdinalIgnoreCase);
            }
            switch (sOperator)
            {
                case "eq": return nCompare == 0;
                case "ne": return nCompare != 0;
                case "gt": return nCompare > 0;
                case "ge": return nCompare >= 0;
                case "lt": return nCompare < 0;
                case "le": return nCompare <= 0;
                default: throw Error("Unknown query operator: " + sOperator, 6);
            }
        }

        /// <summary>
        /// Lists customers, vendors, items or addresses; an address's columns below AddressInfo are
        /// read from there.
        /// </summary>
        internal static string ListRecords(XmlElement xCompany, string sName, string sRow, string sQuery)
        {
            return List(sQuery, sRow, Children(xCompany, sName), (x, sColumn) => Text(x, sColumn) ?? x["AddressInfo"]?[sColumn]?.InnerText);
        }

        internal static string ListDocuments(XmlElement xCompany, EverestConsts.enumDocumentTypes type, string sQuery)
        {
            string sRow = type == EverestConsts.enumDocumentTypes.dtPurchaseOrder ? "PurchaseOrder" : type == EverestConsts.enumDocumentTypes.dtSalesOrder ? "SalesOrder" : "SalesInvoice";
            return List(sQuery, sRow, Documents(xCompany, Code(type)), (x, sColumn) => DocumentColumn(xCompany, x, sColumn));
        }

        /// <summary>
        /// PO, SO and SI are the document number, but a sales order's PO is its CustomerPONo;
        /// Account is the partner's code, Customer or Vendor its name; Amount sums quantity x price.
        /// </summary>
        private static string DocumentColumn(XmlElement xCompany, XmlElement x, string sColumn)
        {
            bool bPurchase = x.Name == "PurchaseDocument";
            string sPartner = bPurchase ? "Vendor" : "Customer";
            string sAccount = Text(x, sPartner + "Code");
            switch (sColumn)
            {
                case "PO" when !bPurchase: return Text(x, "CustomerPONo");
                case "PO": case "SO": case "SI": return Text(x, "DocumentNo");
                case "Account": return sAccount;
                case "Date": return Text(x, "DocumentDate");
                case "Amount": return x.SelectNodes("LineItems/LineItem").OfType<XmlElement>().Sum(l => Number(Text(l, "Quantity")) * Number(Text(l, "Price"))).ToString(CultureInfo.InvariantCulture);
            }
            return sColumn == sPartner ? Children(xCompany, sPartner).FirstOrDefault(p => Text(p, "Account") == sAccount)?["AccountName"]?.InnerText : null;
        }

        private static decimal Number(string sValue)
        {
            return decimal.TryParse(sValue, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d) ? d : 0;
        }
        #endregion
    }
}
