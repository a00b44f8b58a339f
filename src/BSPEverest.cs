/*
 * Connects framework XML requests to the Everest API and builds the framework's XML responses.
 * Each public entry point reads its Parameters into fields, opens one Everest session whose id is
 * kept in _sUid, does its work and wraps the result in a TcBspFrameworkResponse. The list, import
 * and export entry points close the session in a finally block; Connect leaves it open for
 * Disconnect. Listing builds Everest Query XML from the name, number and date filters. Importing
 * retrieves documents by ids taken from prefixed transaction keys. Exporting creates sales orders
 * or converts purchase documents, then can add tracking and commit and convert a linked sales
 * order. Every step reports through Status elements gathered in _ResponseStatusList, which the
 * next response writes out and clears. All of this is instance state that each call resets in part
 * and overwrites, and the duplicate purchase order check reenters the listing path on the session
 * that is already open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;
using System.Xml;

using Obdalia.Int.Pub.Log;
using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Platform.BSPPlugin.Utilities;
using EverestAPI;

namespace Obdalia.Int.Platform.BSPEverest
{
    /// <summary>
    /// One instance holds at most one Everest session and the settings of the requests it has read.
    /// Only the constructor clears the connection settings, so they carry over from one call to the
    /// next. Each entry point resets the filter fields and transaction fields it uses before
    /// reading its request.
    /// </summary>
    public class BSPEverest : BSPBasePlugin
    {
        #region Variables
        /// <summary>
        /// Session object. Open returns the id kept in _sUid and Close takes that id back. Every
        /// other API object used here receives the id as its first argument.
        /// </summary>
        eoSession _everestSession = new eoSession();

        /// <summary>
        /// True only from a successful OpenConnection until the next CloseConnection.
        /// CloseConnection checks it, so closing twice, or closing when no session was opened, does
        /// nothing.
        /// </summary>
        private bool _bIsConnOpen = false;
        private LogMgr _LogMgr;
        /// <summary>
        /// Connection settings read from the request and passed to session Open. A request that
        /// leaves one out reuses the value an earlier request set on this instance, because only
        /// the constructor resets these fields.
        /// </summary>
        private string _sDatabaseServer;
        private string _sDatabaseUser;
        private string _sDatabasePassword;
        private string _sCompanyCode;
        private string _sUsername;
        private string _sPassword;
        private string _sWebsiteCode;
        private string _sJurisdiction;
        private string _sDepartment;
        private string _sDocumentType;
        /// <summary>
        /// Bounds for transaction lists. Each one that is not empty becomes a ge or le condition,
        /// and the text is passed to the query unchanged.
        /// </summary>
        private string _sDocumentStartDate;
        private string _sDocumentEndDate;
        private string _sDocumentStartNumber;
        private string _sDocumentEndNumber;
        /// <summary>
        /// Raw inner XML of the TRANSACTIONKEY parameter. ParseTransactionKeyValues splits it into
        /// the id lists below as it is read.
        /// </summary>
        private string _sTransactionKeys;
        private string _sExportData;
        /// <summary>
        /// Ids with their type prefix and dash removed, one list per document type.
        /// ImportTransactions walks the invoice, purchase order and both ASN lists.
        /// </summary>
        private List<string> _InvoiceTxnIds;
        private List<string> _PurchaseOrderTxnIds;
        private List<string> _SalesOrderTxnIds;
        private List<string> _ASN_SOTxnIds;
        private List<string> _ASN_InvTxnIds;
        /// <summary>
        /// Upper-cased partner type, CUSTOMER by default. ListPartners picks the customer or vendor
        /// object by it, and ListAddresses also uses it as an element name.
        /// </summary>
        private string _PartnerType;
        /// <summary>
        /// Name filter inputs. The normalized criteria decides whether the search string (CONTAINS)
        /// or the from and to names (RANGE) become query conditions.
        /// </summary>
        private string _sMatchSearchString;
        private string _sMatchRangeFromName;
        private string _sMatchRangeToName;
        private string _MatchCriteria;
        /// <summary>
        /// Current session id, empty while no session is open. OpenConnection opens a new session
        /// only while this is empty, so it must be cleared before new settings can take effect.
        /// </summary>
        private string _sUid = string.Empty;
        /// <summary>
        /// Set from CHECKDUPPONUMBER with bool.TryParse, so the check runs only when the parameter
        /// reads as true in some letter case.
        /// </summary>
        private bool _checkDuplicatePO;
        /// <summary>
        /// Status elements recorded by every step. WriteResponseStatusXml copies them into the next
        /// framework response and then starts a new list, so statuses recorded before an exception
        /// stay here until a response is written.
        /// </summary>
        private List<XmlNode> _ResponseStatusList;
        #endregion
        #region Framework Request Parameters
        #region General Xml Element Names
        /// <summary>
        /// Format for request trace lines: the caller's name, then the request with its password
        /// values masked by MaskedRequestXml.
        /// </summary>
        private const string REQUEST_STRING = "{0} xmlRequest : {1}";
        private const string INTEGRATION_VERSION = "Everest Integration version: {0}";

        #endregion

        #region Framework Request Parameter Names
        /// <summary>
        /// Parameter names in the form ReadRequestParams compares them, after removing spaces from
        /// the Name attribute and upper-casing it, so a request may send Company Code for
        /// COMPANYCODE.
        /// </summary>
        private const string FRAMEWORK_PARAM_SQLSERVER = "SQLDATABASECONNECTION.SERVERNAME";
        private const string FRAMEWORK_PARAM_SQLUSER = "SQLDATABASECONNECTION.USERNAME";
        private const string FRAMEWORK_PARAM_SQLPASSWORD = "SQLDATABASECONNECTION.PASSWORD";
        private const string FRAMEWORK_PARAM_COMPANYCODE = "COMPANYCODE";
        private const string FRAMEWORK_PARAM_EVERESTUSERNAME = "EVERESTUSERNAME";
        private const string FRAMEWORK_PARAM_EVERESTPASSWORD = "EVERESTPASSWORD";
        private const string FRAMEWORK_PARAM_WEBSITECODE = "WEBSITECODE";
        private const string FRAMEWORK_PARAM_JURISDICTION = "JURISDICTION";
        private const string FRAMEWORK_PARAM_DEPARTMENT = "DEPARTMENT";
        private const string FRAMEWORK_PARAM_TRANSACTIONKEY = "TRANSACTIONKEY";
        private const string FRAMEWORK_PARAM_DOCUMENT_TYPE = "DOCUMENTTYPE";
        private const string FRAMEWORK_PARAM_MATCHCRITERIA = "MATCHNAME.CRITERIA";
        private const string FRAMEWORK_PARAM_PARTNERTYPE = "PARTNERTYPE";
        private const string FRAMEWORK_CHECK_DUP_PO_NUMBER = "CHECKDUPPONUMBER";
        private const string FRAMEWORK_PARAM_EXPORTDATA = "EXPORTDATA";
        #endregion

        #region Quickbooks Error Elements
        /// <summary>
        /// Element names looked for in the error document that session Open can return instead of a
        /// session id.
        /// </summary>
        private const string XML_ELEMENT_ERRORDETAILS = "ERRORDETAILS";
        private const string XML_ELEMENT_ERRORMESSAGE = "ERRORMESSAGE";
        private const string XML_ELEMENT_ERRORCODE = "ERRORCODE";
        #endregion
        #region SDK Framework Request Parameter Names
        /// <summary>
        /// Dotted parameter names are compared whole after normalization, so DocumentDate.StartDate
        /// in a request matches DOCUMENTDATE.STARTDATE.
        /// </summary>
        private const string FRAMEWORK_PARAM_FILEOPENMODE = "FILEOPENMODE";
        private const string FRAMEWORK_PARAM_ITEMTYPE = "ITEMTYPE";
        private const string FRAMEWORK_PARAM_MATCH_SEARCHSTRING = "MATCHNAME.VALUE";
        private const string FRAMEWORK_PARAM_MATCH_RANGE_FROMNAME = "MATCHNAME.RANGEFROM";
        private const string FRAMEWORK_PARAM_MATCH_RANGE_TONAME = "MATCHNAME.RANGETO";
        private const string FRAMEWORK_PARAM_DOCUMENT_STARTDATE = "DOCUMENTDATE.STARTDATE";
        private const string FRAMEWORK_PARAM_DOCUMENT_ENDDATE = "DOCUMENTDATE.ENDDATE";
        private const string FRAMEWORK_PARAM_DOCUMENT_STARTNUMBER = "DOCUMENTNUMBER.RANGEFROM";
        private const string FRAMEWORK_PARAM_DOCUMENT_ENDNUMBER = "DOCUMENTNUMBER.RANGETO";
        #endregion

        #region SDK Framework Response Element Names
        /// <summary>
        /// Root element of every response built by WriteFrameworkResponseXml.
        /// </summary>
        private const string FRAMEWORK_RESPONSE_NODE = "TcBspFrameworkResponse";
        #endregion

        #region SDK Framework Attribute Names
        /// <summary>
        /// The two values of the upper-cased PARTNERTYPE parameter that ListPartners handles.
        /// </summary>
        private const string PARTNERTYPE_CUSTOMER = "CUSTOMER";
        private const string PARTNERTYPE_VENDOR = "VENDOR";

        /// <summary>
        /// Values of the normalized DOCUMENTTYPE parameter that GetTransactionList switches on. ALL
        /// is the default set by InitializeTransactionVars.
        /// </summary>
        private const string DOCUMENTTYPE_ALL = "ALL";
        private const string DOCUMENTTYPE_INVOICE = "INVOICE";
        private const string DOCUMENTTYPE_PURCHASEORDER = "PURCHASEORDER";
        private const string DOCUMENTTYPE_SALESORDER = "SALESORDER";
        private const string DOCUMENTTYPE_ADVANCESHIPNOTICE = "ADVANCESHIPNOTICE";

        /// <summary>
        /// Display names. Export compares each transaction's TransactionType attribute with these
        /// exactly, case included, and list responses write them as TransactionType.
        /// </summary>
        private const string DOCUMENTTYPE_INVOICE_DISPLAY = "Invoice";
        private const string DOCUMENTTYPE_PURCHASEORDER_DISPLAY = "Purchase Order";
        private const string DOCUMENTTYPE_SALESORDER_DISPLAY = "Sales Order";
        private const string DOCUMENTTYPE_ASN_DISPLAY = "Advance Ship Notice";
        private const string DOCUMENTTYPE_WAREHOUSE_SHIPPING_ADVICE_DISPLAY = "Warehouse Shipping Advice";
        private const string DOCUMENTTYPE_BILL_DISPLAY = "Bill";

        /// <summary>
        /// Normalized MATCHNAME.CRITERIA values. QueryConditionWriter acts on RANGE and CONTAINS,
        /// and TransactionConditionWriter skips the name filter for NONE.
        /// </summary>
        private const string MATCHCRITERIA_NONE = "NONE";
        private const string MATCHCRITERIA_STARTSWITH = "STARTSWITH";
        private const string MATCHCRITERIA_CONTAINS = "CONTAINS";
        private const string MATCHCRITERIA_ENDSWITH = "ENDSWITH";
        private const string MATCHCRITERIA_RANGE = "RANGE";

        /// <summary>
        /// Operator codes written into Condition elements. The condition writers here use ge, le
        /// and lk.
        /// </summary>
        private const string QUERY_OPERATOR_EQUAL = "eq";
        private const string QUERY_OPERATOR_GREATEREQUAL = "ge";
        private const string QUERY_OPERATOR_GREATERTHAN = "gt";
        private const string QUERY_OPERATOR_LESSEQUAL = "le";
        private const string QUERY_OPERATOR_LESSTHAN = "lt";
        private const string QUERY_OPERATOR_LIKE = "lk";
        private const string QUERY_OPERATOR_NOTEQUAL = "ne";

        /// <summary>
        /// Element names of the Everest Query document that CreateQuery builds, and the column
        /// names written into its SelectColumn and Column elements.
        /// </summary>
        private const string XML_ELEMENT_QUERY = "Query";
        private const string XML_ELEMENT_ROWCOUNT = "RowCount";
        private const string XML_ELEMENT_SELECTCOLUMNS = "SelectColumns";
        private const string XML_ELEMENT_SELECTCOLUMN = "SelectColumn";
        private const string XML_ELEMENT_CONDITIONS = "Conditions";
        private const string XML_ELEMENT_CONDITION = "Condition";
        private const string XML_ELEMENT_COLUMN = "Column";
        private const string XML_ELEMENT_OPERATOR = "Operator";
        private const string XML_ELEMENT_VALUE = "Value";

        private const string XML_ELEMENT_ACCOUNT = "Account";
        private const string XML_ELEMENT_ACCOUNTCODE = "AccountCode";
        private const string XML_ELEMENT_ACCOUNTNAME = "AccountName";
        private const string XML_ELEMENT_ADDRESSNODE = "ADDRESS";
        private const string XML_ELEMENT_ADDRESS = "Address";
        private const string XML_ELEMENT_ADDRESSINFO = "AddressInfo";
        private const string XML_ELEMENT_ADDRESSCODE = "AddressCode";
        private const string XML_ELEMENT_ADDRESSTYPE = "AddressType";
        private const string XML_ELEMENT_AMOUNT = "Amount";
        private const string XML_ELEMENT_CITY = "City";
        private const string XML_ELEMENT_CODE = "Code";
        private const string XML_ELEMENT_COMPANY = "Company";
        private const string XML_ELEMENT_COUNTRY = "Country";
        private const string XML_ELEMENT_CUSTOMER = "Customer";
        private const string XML_ELEMENT_CUSTOMER_PO = "CustomerPONo";
        private const string XML_ELEMENT_DATE = "Date";
        private const string XML_ELEMENT_DESCRIPTION = "Description";
        private const string XML_ELEMENT_EMAIL = "Email";
        private const string XML_ELEMENT_EXTENSION1 = "Extension1";
        private const string XML_ELEMENT_EXTENSION2 = "Extension2";
        private const string XML_ELEMENT_EXTENSIONFAX = "ExtensionFax";
        private const string XML_ELEMENT_FAX = "Fax";
        private const string XML_ELEMENT_FIRSTNAME = "FirstName";
        private const string XML_ELEMENT_LASTNAME = "LastName";
        private const string XML_ELEMENT_PO = "PO";
        private const string XML_ELEMENT_SI = "SI";
        private const string XML_ELEMENT_SO = "SO";
        private const string XML_ELEMENT_STATE = "State";
        private const string XML_ELEMENT_TELEPHONE1 = "Telephone1";
        private const string XML_ELEMENT_TELEPHONE2 = "Telephone2";
        private const string XML_ELEMENT_TITLE = "Title";
        private const string XML_ELEMENT_VENDOR = "Vendor";
        private const string XML_ELEMENT_ZIP = "Zip";

        /// <summary>
        /// Names of the transaction elements and attributes shared by import output, list responses
        /// and status elements.
        /// </summary>
        private const string XML_ELEMENT_TRANSACTION = "Transaction";
        private const string XML_ELEMENT_TRANSACTIONS = "Transactions";
        private const string XML_ELEMENT_TRANSACTIONTYPE = "TransactionType";
        private const string XML_ELEMENT_TRANSACTIONKEY = "TransactionKey";
        private const string XML_ELEMENT_TRANSACTIONID = "TransactionID";
        private const string XML_ELEMENT_TRANSACTIONDATE = "TransactionDate";
        private const string XML_ELEMENT_TRANSACTIONAMOUNT = "TransactionAmount";
        private const string XML_ELEMENT_CUSTOMERNAME = "CustomerName"; 

        #endregion
        #region Logging Strings
        private const string MSG_LOG_FRAMEWORK_REQUEST = "Framework Request Xml: {0}";
        private const string MSG_LOG_SDK_REQUEST = "Quickbooks SDK QBXML Request sent for processing: {0}";
        private const string MSG_LOG_SDK_RESPONSE = "Quickbooks SDK QBXML Response returned: {0}";
        private const string MSG_LOG_FRAMEWORK_RESPONSE = "Framework Response Xml: {0}";
        private const string MSG_LOG_START_EXPORT = "Preparing to create a {0} Quickbooks transaction.";

        private const string MSG_LOG_SALESORDER_REFERENCE_NUMBER = "Sales Order customer reference number found: {0}";
        private const string MSG_LOG_SALESORDER_REFERENCE_NUMBER_NOTFOUND = "Could not locate Sales Order customer reference number.";
        private const string MSG_LOG_SALESORDER_IDENTIFIER_LOCATE = "Locating Sales Order Quickbooks unique identifier for customer reference number {0}";
        private const string MSG_LOG_SALESORDER_FULLYINVOICED = "The Sales Order is already fully invoiced. No new invoices can be created from this Sales Order.";
        private const string MSG_LOG_SALESORDER_MANUALLYCLOSED = "The Sales Order has been manually closed. No new invoices can be created from this Sales Order.";
        private const string MSG_LOG_SALESORDER_IDENTIFIER_FOUND = "Sales Order Quickbooks unique identifier located: {0}";
        private const string MSG_LOG_SALESORDER_IDENTIFIER_NOTFOUND = "Could not locate Sales Order Quickbooks unique identifier.";
        private const string MSG_LOG_SALESORDER_INVOICE_LINK = "Preparing to create a Quickbooks Invoice based on Sales Order {0}";

        private const string MSG_LOG_SALESORDER_INVOICELINE_LINK = "Establishing a new invoice line item link for Sales Order Line: {0}";
        private const string MSG_LOG_SALESORDER_INVOICELINE_LINK_SUCCESS = "An invoice line link was successfully created for Sales Order Line: {0}";
        private const string MSG_LOG_SALESORDER_INVOICELINE_LINK_FAILURE = "Could not create an invoice link for Sales Order Line: {0}";

        private const string MSG_LOG_SALESORDER_RETRIEVE_DETAIL = "Retrieving line items from the existing Quickbooks Sales Order.";
        private const string MSG_LOG_SALESORDER_LINE_COUNT = "{0} line items found on Sales Order.";
        private const string MSG_LOG_SALESORDER_LINE_DETAIL = "Sales Order Line {0}: TxnID: {1}: TxnLineID: {2}: Item: {3}";
        private const string MSG_LOG_LINE_ASSOCIATION_FOUND = "Line item match located. Source Transaction Item: {0}. Link Transaction Item: {1}";
        private const string MSG_LOG_LINE_ASSOCIATION_NOTFOUND = "Could not locate a matching line item in the link transaction for source transaction item {0}. Please verify that the ItemRef node exists and that items in the source and link transactions match.";
        private const string MSG_LOG_LINKTOTXN_NOTFOUND = "A LinkToTxn node could not be located for one or more line items in the link transaction. This is required to establish a link with the source transaction.";
        private const string MSG_LOG_TXNID_NOTFOUND = "A TxnID node could not be located for one or more line items in the link transaction. This is required to establish a link with the source transaction and must be located as a child of the LinkToTxn node.";
        private const string MSG_LOG_TXNLINEID_NOTFOUND = "A TxnLineID node could not be located for one or more line items in the link transaction. This is required to establish a link with the source transaction and must be located as a child of the LinkToTxn node.";
        private const string MSG_LOG_LINE_REORDER = "Reordering line items in the link transaction to match the line sequence on the source transaction. The line sequence must match for the linked transaction to be created.";
        private const string MSG_LOG_LINE_COMBINE_QUANTITY = "Checking for duplicate line items on the 945. The quantities for these will be combined.";

        private const string MSG_LOG_PURCHASEORDER_REFERENCE_NUMBER = "Purchase Order reference number found: {0}";
        private const string MSG_LOG_PURCHASEORDER_REFERENCE_NUMBER_NOTFOUND = "Could not locate Purchase Order reference number.";
        private const string MSG_LOG_PURCHASEORDER_IDENTIFIER_LOCATE = "Locating Purchase Order Quickbooks unique identifier for reference number {0}";
        private const string MSG_LOG_PURCHASEORDER_IDENTIFIER_FOUND = "Purchase Order Quickbooks unique identifier located: {0}";
        private const string MSG_LOG_PURCHASEORDER_IDENTIFIER_NOTFOUND = "Could not locate Purchase Order Quickbooks unique identifier.";
        private const string MSG_LOG_PURCHASEORDER_BILL_LINK = "Preparing to create a Quickbooks Bill based on Purchase Order {0}";
        private const string MSG_LOG_BILL_CREATE = "A Purchase Order could not be located. Preparing to create a stand alone Bill in Quickbooks.";

        private const string MSG_LOG_PURCHASEORDER_RETRIEVE_DETAIL = "Retrieving line items from the existing Quickbooks Purchase Order.";
        private const string MSG_LOG_PURCHASEORDER_FULLYRECEIVED = "The Purchase Order is already fully received. No new bills can be created from this Purchase Order.";
        private const string MSG_LOG_PURCHASEORDER_MANUALLYCLOSED = "The Purchase Order has been manually closed. No new bills can be created from this Purchase Order.";
        private const string MSG_LOG_PURCHASEORDER_LINE_COUNT = "{0} line items found on Purchase Order.";
        private const string MSG_LOG_PURCHASEORDER_LINE_DETAIL = "Purchase Order Line {0}: TxnID: {1}: TxnLineID: {2}: Item: {3}";
        private const string MSG_LOG_PURCHASEORDER_BILLLINE_LINK = "Establishing a new Bill line item link for Purchase Order Line: {0}";
        private const string MSG_LOG_PURCHASEORDER_BILLLINE_LINK_SUCCESS = "A bill line link was successfully created for Purchase Order Line: {0}";
        private const string MSG_LOG_PURCHASEORDER_BILLLINE_LINK_FAILURE = "Could not create a bill link for Purchase Order Line: {0}";

        private const string MSG_LOG_SDK_TRANSACTION_ADD = "Sending transaction add request to the Quickbooks SDK for processing.";

        private const string MSG_LOG_CONNECTION_CONTEXT = "Establishing a connection with the accounting package. The caller is running in the context: {0}";
        #endregion
        #region Error Messages
        private const string MSG_ERROR_INVALID_DATE_FORMAT = "The specified start date: {0}, or end date: {1}, is in an invalid format.";
        private const string MSG_ERROR_INVALID_DATE_RANGE = "The specified start date: {0} is greater than the end date: {1}.";
        private const string MSG_ERROR_EVEREST = "{0}, Everest Error Code: {1}";
        #endregion
        #region Status Messages
        private const string MSG_RESPONSE_STATUS = "{0}: {1}";

        /// <summary>
        /// Values of the Mode attribute on ResponseData. Transaction lists are marked Native and
        /// every other response is marked Xml.
        /// </summary>
        private const string RESPONSE_DATA_MODE_XML = "Xml";
        private const string RESPONSE_DATA_MODE_NATIVE = "Native";
        private const string RESPONSE_DATA_MODE_RAW = "Raw";

        /// <summary>
        /// Names of the ResponseStatus block and of the attributes on each Status element that
        /// WriteStatusElement builds.
        /// </summary>
        private const string RESPONSE_STATUS_NODE = "ResponseStatus";
        private const string STATUS_NODE = "Status";
        private const string STATUSCODE_ATTRIBUTE = "StatusCode";
        private const string STATUSSEVERITY_ATTRIBUTE = "StatusSeverity";
        private const string STATUSMESSAGE_ATTRIBUTE = "StatusMessage";

        private const string XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION = "Info";
        private const string XML_FRAMEWORK_STATUS_SEVERITY_WARNING = "Warning";
        private const string XML_FRAMEWORK_STATUS_SEVERITY_ERROR = "Error";
        #endregion

        #region XPaths
        /// <summary>
        /// Paths into an error document parsed from an exception message. The leading // finds
        /// ErrorDetails at any depth, and the first match is used.
        /// </summary>
        private const string EVEREST_ERROR_MESSAGE = @"//ErrorDetails/ErrorMessage";
        private const string EVEREST_ERROR_CODE = @"//ErrorDetails/ErrorCode";
        /// <summary>
        /// Relative path that finds the first CustomerCode at any depth below the node it is
        /// evaluated on.
        /// </summary>
        private const string EVEREST_CUSTOMER = @".//CustomerCode";
        #endregion

        #region Import Document Types
        /// <summary>
        /// Two-character codes that start each transaction key, followed by a dash and the id, as
        /// in 09-1500. The code decides which id list a key goes into and which key prefix a listed
        /// document receives.
        /// </summary>
        private const string IMPORT_DOC_TYPE_PO = "02";
        private const string IMPORT_DOC_TYPE_SO = "08";
        private const string IMPORT_DOC_TYPE_INV = "09";
        private const string IMPORT_DOC_TYPE_ASN_SO = "88";
        private const string IMPORT_DOC_TYPE_ASN_INV = "99";
        #endregion

        #region Rename tags
        /// <summary>
        /// CheckAndRenameNodes replaces each RenameMe element with an element named by its NewName
        /// attribute.
        /// </summary>
        private const string XML_ELEMENT_RENAME = "RenameMe";
        private const string XML_ATTRIBUTE_RENAME = "NewName";
        #endregion
        #endregion
        #region Enums
        /// <summary>
        /// Selects the column list and the conditions that CreateQuery writes. The transaction
        /// values also choose the document number column in DocNumberColumn.
        /// </summary>
        private enum QueryType
        {
            Partners,
            Addresses,
            Items,
            PurchaseOrder,
            SalesInvoice,
            ASN_SOs,
            ASN_Invs
        }
        /// <summary>
        /// Tells ImportTransactionAddress which code to read (ShipToCode or ContactCode) and which
        /// wrapper element to write.
        /// </summary>
        private enum AddressType
        {
            ShipTo = 1,
            Contact = 2
        }
        /// <summary>
        /// Chooses how WriteResponseDataXml fills ResponseData. None and Import copy the result
        /// node, List reshapes it into Transactions entries, and Export leaves it empty.
        /// </summary>
        private enum TransactionMode
        {
            None = 1,
            List,
            Import,
            Export
        }
        #endregion
        #region Constructors
        /// <summary>
        /// Resets every group of fields and creates the log manager. This is the only place the
        /// connection settings are cleared.
        /// </summary>
        public BSPEverest()
        {
            InitializeLocalVariables();
            _LogMgr = new LogMgr();
        }
        #endregion
        #region IBSPInterface
        /// <summary>
        /// Starts a session that stays open after the call and answers with an empty Connection
        /// element as data, plus any statuses recorded so far.
        /// </summary>
        public override XmlNode Connect(XmlNode xmlRequest)
        {
            try
            {
                LogTrace(string.Format(REQUEST_STRING, "Connect()", MaskedRequestXml(xmlRequest)));
                LogTrace(string.Format(INTEGRATION_VERSION, Assembly.GetExecutingAssembly().GetName().Version.ToString()));
                XmlDocument doc = new XmlDocument();
                doc.LoadXml("<Connection />");

                // Closing first clears _sUid. Without this step OpenConnection would keep the
                // earlier session and ignore the new connection settings.
                CloseConnection();

                SetUpRequest(xmlRequest);

                OpenConnection();

                // Unlike the other entry points, there is no finally block here, so the session
                // stays open until Disconnect or the next call that closes it.
                return WriteFrameworkResponseXml(doc.DocumentElement, RESPONSE_DATA_MODE_XML, TransactionMode.None);
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Ends the session opened by Connect. When no session is open it does nothing.
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                CloseConnection();
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Exports each Transaction found under a Parameter element. It renames placeholder
        /// elements, reads the parameters, opens the session, exports the transactions in document
        /// order, and answers with an empty ResponseData plus one status per outcome. An exception
        /// from one transaction stops the loop, and the finally block closes the session either
        /// way.
        /// </summary>
        public override XmlNode ExportTransactions(XmlNode xmlRequest)
        {
            string sMethodName = MethodBase.GetCurrentMethod().Name;
            XmlDocument doc;

            LogTrace(string.Format(REQUEST_STRING, sMethodName, MaskedRequestXml(xmlRequest)));

            try
            {
                // Renaming runs before the parameters are read, so the EXPORTDATA inner XML and
                // every transaction already carry the new element names.
                if (CheckAndRenameNodes(xmlRequest))
                {
                    LogTrace(string.Format(REQUEST_STRING, "Reformatted ExportTransactions()", MaskedRequestXml(xmlRequest)));
                }

                LogTrace(string.Format(MSG_LOG_FRAMEWORK_REQUEST, MaskedRequestXml(xmlRequest)));
                
                doc = new XmlDocument();
                doc.LoadXml("<Export />");

                // Only the transaction fields are reset here. The name filter fields keep whatever
                // the previous list request, or the duplicate check's inner listing, left in them.
                InitializeTransactionVars();
                SetUpRequest(xmlRequest);

                OpenConnection();

                // //Parameter/Transaction is searched across the whole request document, and each
                // match gets its own ExportEverestTransaction call.
                foreach (XmlNode transaction in xmlRequest.SelectNodes("//Parameter/Transaction"))
                {
                    ExportEverestTransaction(transaction);
                }

                return WriteFrameworkResponseXml(doc.DocumentElement, RESPONSE_DATA_MODE_XML, TransactionMode.Export);
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw;
            }
            finally
            {
                CloseConnection();
            }
        }

        /// <summary>
        /// Replaces each RenameMe element with an element named by its NewName attribute and keeps
        /// its inner XML and its other attributes. For example, RenameMe with NewName SalesDocument
        /// and Ref 1 becomes SalesDocument with Ref 1. Returns true when at least one element was
        /// replaced. A RenameMe element without a NewName attribute throws.
        /// </summary>
        private bool CheckAndRenameNodes(XmlNode xmlRequest)
        {
            bool bRenamed = false;
            string sNewName = string.Empty;

            // New elements and attributes must come from the document that owns the request;
            // ReplaceChild rejects a node created by another document.
            XmlDocument xmlDoc = xmlRequest.OwnerDocument;

            // The // search covers the whole owner document, not just the subtree under
            // xmlRequest.
            XmlNode xmlNode = xmlRequest.SelectSingleNode($"//{XML_ELEMENT_RENAME}");
            XmlNode xmlEverestNode;
            XmlAttribute xmlAtt;
            // A nested RenameMe is copied into the new element through InnerXml and is found again
            // on a later pass. The loop ends only when no RenameMe element is left anywhere in the
            // document.
            while(xmlNode != null)
            {
                bRenamed = true; // track to report changes when xml changed

                // Node we will rename based on findings
                sNewName = xmlNode.Attributes[XML_ATTRIBUTE_RENAME].Value;
                xmlEverestNode = xmlDoc.CreateElement(sNewName);

                //copy all existing innerxml to new node
                xmlEverestNode.InnerXml = xmlNode.InnerXml;

                //copy all existing attributes to the new node
                foreach (XmlAttribute xmlOldAtt in xmlNode.Attributes)
                {
                    //clones rename attributes, which is unnecessary
                    if (xmlOldAtt.Name != XML_ATTRIBUTE_RENAME)
                    {
                        xmlAtt = xmlDoc.CreateAttribute(xmlOldAtt.Name);
                        xmlAtt.Value = xmlOldAtt.Value;
                        xmlEverestNode.Attributes.Append(xmlAtt);
                    }
                }

                //replace new node with old node
                xmlNode.ParentNode.ReplaceChild(xmlEverestNode, xmlNode);

                //search again! It is Iterative and will continue until no more reassignments are found.
                xmlNode = xmlRequest.SelectSingleNode($"//{XML_ELEMENT_RENAME}");
            }

            return bRenamed;
        }

        /// <summary>
        /// Runs the address search and returns the Everest List with its address lines split,
        /// together with the statuses.
        /// </summary>
        public override XmlNode GetAddressList(XmlNode xmlRequest)
        {
            try
            {
                LogTrace(string.Format(MSG_LOG_FRAMEWORK_REQUEST, MaskedRequestXml(xmlRequest)));

                // Resetting before reading means filters from an earlier list request on this
                // instance do not carry over. Only the values this request sends are applied.
                InitializeNameSearchFilterVars();
                SetUpRequest(xmlRequest);

                OpenConnection();

                return WriteFrameworkResponseXml(ListAddresses(), RESPONSE_DATA_MODE_XML, TransactionMode.None);
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw;
            }
            finally
            {
                CloseConnection();
            }
        }

        /// <summary>
        /// Runs the item search with freshly reset name filters and returns the Everest List of
        /// items as the response data.
        /// </summary>
        public override XmlNode GetItemList(XmlNode xmlRequest)
        {
            try
            {
                LogTrace(string.Format(MSG_LOG_FRAMEWORK_REQUEST, MaskedRequestXml(xmlRequest)));

                InitializeNameSearchFilterVars();
                SetUpRequest(xmlRequest);

                OpenConnection();

                return WriteFrameworkResponseXml(ListItems(), RESPONSE_DATA_MODE_XML, TransactionMode.None);
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw;
            }
            finally
            {
                CloseConnection();
            }
        }

        /// <summary>
        /// Always answers null and makes no Everest call.
        /// </summary>
        public override XmlNode GetParameterValues(XmlNode xmlRequest)
        {
            try
            {
                /*
                Everest does not support lookups of parameters so this method simply
                returns nothing and defaults are used in certain situations (e.g. File Open mode).
                */
                return null;
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw;
            }
            finally
            {
                // This runs even though no lookup happens, so a session left open by Connect is
                // closed by this call.
                CloseConnection();
            }
        }

        /// <summary>
        /// Runs the customer or vendor search chosen by PARTNERTYPE, with freshly reset filters,
        /// and returns the Everest List as the response data.
        /// </summary>
        public override XmlNode GetPartnerList(XmlNode xmlRequest)
        {
            try
            {
                LogTrace(string.Format(MSG_LOG_FRAMEWORK_REQUEST, MaskedRequestXml(xmlRequest)));

                InitializeNameSearchFilterVars();
                SetUpRequest(xmlRequest);

                OpenConnection();

                return WriteFrameworkResponseXml(ListPartners(), RESPONSE_DATA_MODE_XML, TransactionMode.None);
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw;
            }
            finally
            {
                CloseConnection();
            }
        }

        /// <summary>
        /// Framework entry point. It always opens and closes its own session.
        /// </summary>
        public override XmlNode GetTransactionList(XmlNode xmlRequest)
        {
            return GetTransactionList(xmlRequest, false);
        }

        /// <summary>
        /// bSkipConnect lets a caller that already holds a session, CollectExistingTransactionData,
        /// list transactions on it without opening one here or closing it in the finally block. The
        /// filter and transaction fields are reset and then read again from xmlRequest, so after
        /// the call they hold that request's values.
        /// </summary>
        public XmlNode GetTransactionList(XmlNode xmlRequest, bool bSkipConnect = false)
        {
            try
            {
                LogTrace(string.Format(MSG_LOG_FRAMEWORK_REQUEST, MaskedRequestXml(xmlRequest)));

                XmlDocument xmlDoc = new XmlDocument();

                InitializeNameSearchFilterVars();
                InitializeTransactionVars();
                SetUpRequest(xmlRequest);

                if (!bSkipConnect)
                {
                    OpenConnection();
                }

                // Every list is added under one TransactionList root in a single document, which
                // WriteTransactions later searches with //.
                XmlNode xmlTxnList = xmlDoc.CreateElement("TransactionList");
                xmlDoc.AppendChild(xmlTxnList);

                // A DOCUMENTTYPE value outside these cases leaves TransactionList empty, and the
                // response then holds an empty Transactions element.
                switch (_sDocumentType)
                {
                    case DOCUMENTTYPE_INVOICE:
                        xmlTxnList.AppendChild(xmlDoc.ImportNode(ListSalesInvoices(), true));
                        break;
                    case DOCUMENTTYPE_PURCHASEORDER:
                        xmlTxnList.AppendChild(xmlDoc.ImportNode(ListPurchaseOrders(), true));
                        break;
                    // SALESORDER is listed through the ASN query, so its entries come out typed
                    // Advance Ship Notice - SO, with keys that start with IMPORT_DOC_TYPE_ASN_SO.
                    case DOCUMENTTYPE_SALESORDER:
                        xmlTxnList.AppendChild(xmlDoc.ImportNode(ListASNs(EverestConsts.enumDocumentTypes.dtSalesOrder), true));
                        break;
                    case DOCUMENTTYPE_ADVANCESHIPNOTICE:
                        xmlTxnList.AppendChild(xmlDoc.ImportNode(ListASNs(EverestConsts.enumDocumentTypes.dtSalesOrder), true));
                        xmlTxnList.AppendChild(xmlDoc.ImportNode(ListASNs(EverestConsts.enumDocumentTypes.dtSalesInvoice), true));
                        break;
                    case DOCUMENTTYPE_ALL:
                        xmlTxnList.AppendChild(xmlDoc.ImportNode(ListSalesInvoices(), true));
                        xmlTxnList.AppendChild(xmlDoc.ImportNode(ListPurchaseOrders(), true));
                        xmlTxnList.AppendChild(xmlDoc.ImportNode(ListASNs(EverestConsts.enumDocumentTypes.dtSalesOrder), true));
                        xmlTxnList.AppendChild(xmlDoc.ImportNode(ListASNs(EverestConsts.enumDocumentTypes.dtSalesInvoice), true));
                        break;
                }

                // Native mode together with List makes WriteTransactionListXml turn the document
                // lists into flat Transactions entries.
                return WriteFrameworkResponseXml(xmlDoc.DocumentElement, RESPONSE_DATA_MODE_NATIVE, TransactionMode.List);
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw;
            }
            finally
            {
                // Mirrors the open above: a caller that passed true keeps ownership of its session
                // and closes it itself.
                if (!bSkipConnect)
                {
                    CloseConnection();
                }
            }
        }

        /// <summary>
        /// Retrieves documents by id in a fixed order: sales invoices, purchase orders, ASN sales
        /// orders, then ASN sales invoices. Each document goes into a Transaction wrapper and gets
        /// its addresses added. The first retrieve that throws ends the import, and the session is
        /// still closed.
        /// </summary>
        public override XmlNode ImportTransactions(XmlNode xmlRequest)
        {
            try
            {
                LogTrace(string.Format(MSG_LOG_FRAMEWORK_REQUEST, MaskedRequestXml(xmlRequest)));

                // Every imported document is added as its own Transaction under one Transactions
                // element of this document.
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.AppendChild(xmlDoc.CreateElement(XML_ELEMENT_TRANSACTIONS));

                InitializeTransactionVars();
                SetUpRequest(xmlRequest);

                OpenConnection();

                // The id lists are empty unless this request's TRANSACTIONKEY parameter filled them.
                if (_InvoiceTxnIds.Count > 0)
                {
                    ImportSalesInvoices(xmlDoc);
                }
                if (_PurchaseOrderTxnIds.Count > 0)
                {
                    ImportPurchaseOrders(xmlDoc);
                }
                if (_ASN_SOTxnIds.Count > 0)
                {
                    ImportASNSOs(xmlDoc);
                }
                if (_ASN_InvTxnIds.Count > 0)
                {
                    ImportASNInvs(xmlDoc);
                }

                return WriteFrameworkResponseXml(xmlDoc.DocumentElement, RESPONSE_DATA_MODE_XML, TransactionMode.Import);
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw;
            }
            finally
            {
                CloseConnection();
            }
        }
        #endregion
        #region Connection Functions
        /// <summary>
        /// Opens a session only when no id is held, so repeated calls during one request reuse the
        /// same session. Today's date is passed to Open along with the connection settings.
        /// </summary>
        private void OpenConnection()
        {
            if(_sUid == string.Empty)
            {
                // The returned string is either the session id, which every API call receives
                // until CloseConnection, or an error document.
                string uId = _everestSession.Open(_sDatabaseServer, _sCompanyCode, _sUsername, _sPassword, DateTime.Today, _sWebsiteCode, _sJurisdiction, _sDepartment);
                // When the Open result contains ERRORDETAILS, it is an error document, not a
                // session id. The id stays empty and the error is raised as "message, Everest
                // Error Code: code".
                if (!uId.Contains(XML_ELEMENT_ERRORDETAILS))
                {
                    _sUid = uId;
                    _bIsConnOpen = true;
                }
                else
                {
                    XmlDocument xmlError = new XmlDocument();
                    xmlError.LoadXml(uId);
                    // The error document must hold both an ERRORMESSAGE and an ERRORCODE element
                    // for this message to be built.
                    throw new Exception(string.Format(MSG_ERROR_EVEREST, xmlError.SelectSingleNode("//" + XML_ELEMENT_ERRORMESSAGE).InnerText, xmlError.SelectSingleNode("//" + XML_ELEMENT_ERRORCODE).InnerText));
                }
            }
             
        }

        /// <summary>
        /// Ends the session and clears both the id and the flag, so the next OpenConnection starts
        /// a new session.
        /// </summary>
        private void CloseConnection()
        {
            if(_bIsConnOpen == true)
            {
                _everestSession.Close(_sUid);
                _sUid = string.Empty;
                _bIsConnOpen = false;
            }
        }
        #endregion
        #region Export Functions
        /// <summary>
        /// Exports one transaction chosen by its TransactionType attribute. Sales Order creates a
        /// sales document. Invoice converts a purchase document and converts the linked sales order
        /// only when PurchaseConversion is YES. Advance Ship Notice converts a purchase document
        /// and always converts the linked order. Any other type makes no call and records no
        /// status. An exception whose message carries Everest ErrorDetails becomes an error status
        /// and ends only this transaction; any other exception is rethrown and stops the export.
        /// </summary>
        private void ExportEverestTransaction(XmlNode xmlTxn)
        {
            XmlDocument xmlR = new XmlDocument();
            string sResponseDocumentNo = string.Empty;
            string sResponseStatusTxnKey = string.Empty;
            string sResponseNodeName = string.Empty;
            string sEverestError;

            // TransactionType is read from an attribute of the Transaction element. A transaction
            // without that attribute throws here.
            string sTxnType = xmlTxn.Attributes[XML_ELEMENT_TRANSACTIONTYPE].InnerText;

            if (sTxnType == DOCUMENTTYPE_SALESORDER_DISPLAY)
            {
                ///this next chunk of code is wrapped in a more informant exception handler.
                ///There is possibility to bubble up exceptions all the way to this call, and be exposed to the user,
                ///but they would have little information about what to do to resolve the issue.
                string sResponse;

                try
                {
                    //extract creation values from export parameter XML
                    if (!HasShipToCode(xmlTxn))
                    {
                        xmlTxn = ExportAddress(xmlTxn);
                    }
                    string poNum = "";

                    //sending xmlTxn everything needed for a sales order
                    if (!CheckDuplicatePO(xmlTxn, DOCUMENTTYPE_SALESORDER, out poNum))
                    {
                        WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_ERROR, $"Duplicate Purchase Order Number {poNum}");
                        return;
                    }

                    eoSalesDocument eo = new eoSalesDocument();

                    // Only the sales order path sets a prefix. With document number 1500 the
                    // status key becomes 08-1500.
                    sResponseStatusTxnKey = IMPORT_DOC_TYPE_SO + "-";
                    sResponseNodeName = "SalesDocument";

                    LogTrace("ExportEverestTransaction();eoSalesDocument.Create();" + EverestConsts.enumDocumentTypes.dtSalesOrder.ToString() + ";" + xmlTxn.InnerXml + ";true");

                    // InnerXml passes the children of the Transaction element, so the document
                    // sent to Create is the SalesDocument element itself.
                    sResponse = eo.Create(_sUid, EverestConsts.enumDocumentTypes.dtSalesOrder, xmlTxn.InnerXml, true);

                    LogTrace("Result:" + sResponse);
                }
                catch (Exception ex)
                {
                    string sError = GetEverestError(ex.Message);
                    if(string.IsNullOrEmpty(sError))
                    {
                        //In the event this is an unhandled exception, rethrow it back to the user for debugging.
                        throw ex;
                    }
                    else
                    {
                        WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_ERROR, sError);
                        return;
                    }
                }

                // The response must have a SalesDocument root with a DocumentNo child. That number
                // becomes the status TransactionID and the suffix of its key.
                xmlR.LoadXml(sResponse);
                sResponseDocumentNo = xmlR[sResponseNodeName]["DocumentNo"].InnerText;

                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION, "Status OK", sTxnType, (sResponseStatusTxnKey + sResponseDocumentNo), sResponseDocumentNo);
            }
            else if (sTxnType == DOCUMENTTYPE_INVOICE_DISPLAY)
            {
                try
                {
                    //remove unneeded XML Nodes
                    XmlNode xNode = RemoveAcctId(xmlTxn.SelectSingleNode(".//ConvertPurchase"));

                    // The conversion flag comes from ConvertPurchase/PurchaseConversion in the
                    // request. Only the exact text YES turns on committing and converting the
                    // linked sales order.
                    ConvertPurchaseOrder(xNode, xmlR, sTxnType, DoSalesOrderConversion(xmlTxn));
                }
                catch (Exception ex)
                {
                    sEverestError = GetEverestError(ex.Message);
                    if (string.IsNullOrEmpty(sEverestError))
                    {
                        //In the event this is an unhandled exception, rethrow it back to the user for debugging.
                        throw ex;
                    }
                    else
                    {
                        WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_ERROR, sEverestError);
                        return;
                    }
                }

                // ConvertPurchaseOrder loaded the ConvertEx result into xmlR, which must have a
                // PurchaseDocument root with a DocumentNo. No key prefix is set on this path, so
                // the key equals the document number.
                sResponseDocumentNo = xmlR["PurchaseDocument"]["DocumentNo"].InnerText;

                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION, "Status OK", sTxnType, (sResponseStatusTxnKey + sResponseDocumentNo), sResponseDocumentNo);
            }
            else if (sTxnType == DOCUMENTTYPE_ASN_DISPLAY)
            {
                //Needed to create the purchase invoices with 99 keys in script. 
                try
                {
                    //remove unneeded XML Nodes
                    XmlNode xNode = RemoveAcctId(xmlTxn.SelectSingleNode(".//ConvertPurchase"));
                    // Passing true makes every shipment notice also commit and convert its linked
                    // sales order, as long as the converted document names exactly one.
                    ConvertPurchaseOrder(xNode, xmlR, sTxnType, true);
                }
                catch (Exception ex)
                {
                    sEverestError = GetEverestError(ex.Message);
                    if (string.IsNullOrEmpty(sEverestError))
                    {
                        //In the event this is an unhandled exception, rethrow it back to the user for debugging.
                        throw ex;
                    }
                    else
                    {
                        WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_ERROR, sEverestError);
                        return;
                    }
                }
                //new method parse out any returned invoice.
                sResponseDocumentNo = xmlR["PurchaseDocument"]["DocumentNo"].InnerText;
                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION, "Status OK", sTxnType, (sResponseStatusTxnKey + sResponseDocumentNo), sResponseDocumentNo);
            }

        }

        /// <summary>
        /// Runs the conversion steps in order. It builds the ConvertEx XML, converts, and loads the
        /// result into xmlResponse for the caller. It adds tracking numbers when the request holds
        /// a Shipment. It then commits and converts the sales order found in the result, when
        /// asked. The tracking step and the sales order step both find that order from the SO
        /// values on the converted document's LineItem elements.
        /// </summary>
        private void ConvertPurchaseOrder(XmlNode xmlTxn, XmlDocument xmlResponse, string sDocType, bool bDoSalesOrderConversion)
        {
            eoPurchaseDocument eo = new eoPurchaseDocument();

            //custom xml required
            XmlNode xConv = ConvertExXml(xmlTxn);

            LogTrace("ConvertPurchaseOrder();eoPurchaseDocument.ConvertEx();" + xConv.OuterXml + ";true");
            
            // The returned XML describes the new purchase document. Later steps read its LineItem
            // SO values, and the caller reads its DocumentNo.
            string sResult = eo.ConvertEx(_sUid, xConv.OuterXml, true);

            LogTrace("Result:" + sResult);

            //load output from creation
            xmlResponse.LoadXml(sResult);


            // // searches the whole document copied from the request, so a Shipment at any depth
            // counts.
            if (xmlTxn.SelectSingleNode("//Shipment") != null)
            {
                // Shipment node exists, attempt to add tracking nodes
                AddTrackingNumbers(xmlTxn.SelectSingleNode("//Shipment"), xmlResponse);
            }

            // After the tracking step the linked sales order is committed and converted into a
            // sales invoice, when the caller asks for it.
            if (bDoSalesOrderConversion)
            {
                ConvertSalesOrder(xmlTxn, xmlResponse);
            }
        }

        /// <summary>
        /// Builds the XML sent to ConvertEx. Without a Shipment, xmlTxn is passed through as
        /// written. With one, a new ConvertPurchase keeps DocumentNo, SourceDocType,
        /// DestinationDocType and DropShipOption when present, plus one ConvertedItems list made by
        /// joining the ConvertedItems children of every Pack. For two packs holding two and three
        /// items, the list holds five items in pack order. All other content is left out.
        /// </summary>
        private XmlNode ConvertExXml(XmlNode xmlTxn)
        {
            try
            {
                XmlNode xNode;
                //create output xml
                XmlDocument xDoc = new XmlDocument();
                MemoryStream stream = new MemoryStream();
                XmlWriter writer = XmlWriter.Create(stream);

                //no shipment is a 945 transaction
                if (xmlTxn.SelectSingleNode("ConvertPurchase/Shipment") == null)
                {
                    writer.WriteRaw(xmlTxn.OuterXml);
                }
                else //it is a 856 transaction
                {
                    writer.WriteStartElement("ConvertPurchase");

                    xNode = xmlTxn.SelectSingleNode("ConvertPurchase/DocumentNo");

                    if (xNode != null)
                    {
                        writer.WriteElementString("DocumentNo", xNode.InnerText);
                    }

                    xNode = xmlTxn.SelectSingleNode("ConvertPurchase/SourceDocType");

                    if (xNode != null)
                    {
                        writer.WriteElementString("SourceDocType", xNode.InnerText);
                    }

                    xNode = xmlTxn.SelectSingleNode("ConvertPurchase/DestinationDocType");

                    if (xNode != null)
                    {
                        writer.WriteElementString("DestinationDocType", xNode.InnerText);
                    }

                    xNode = xmlTxn.SelectSingleNode("ConvertPurchase/DropShipOption");

                    if (xNode != null)
                    {
                        writer.WriteElementString("DropShipOption", xNode.InnerText);
                    }

                    writer.WriteStartElement("ConvertedItems");

                    //ConvertItems node is in the shipment node
                    foreach (XmlNode shipNode in xmlTxn.SelectNodes("//ConvertPurchase/Shipment/Pack"))
                    {
                        // Each Pack must contain a ConvertedItems element, because the foreach
                        // enumerates that element's children directly.
                        foreach (XmlNode cNode in shipNode.SelectSingleNode("ConvertedItems"))
                        {
                            writer.WriteRaw(cNode.OuterXml);
                        }
                    }

                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                // The writer is flushed before the stream is rewound; otherwise the stream would
                // not yet hold all of the written XML when it is loaded.
                writer.Flush();
                stream.Position = 0;
                xDoc.Load(stream);
                return xDoc;
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Attaches the shipment to the sales order named by the converted document's lines. The
        /// Pack elements are removed from a copy first, so only the shipment-level data is sent.
        /// Without a single sales order number nothing is sent. A failure never propagates: it
        /// becomes a warning status that names the tracking number when the Shipment has a
        /// ShipmentTrackingNo child.
        /// </summary>
        private void AddTrackingNumbers(XmlNode xmlShipmentNode, XmlNode xmlPI)
        {
            eoShipmentTracking eoS = new eoShipmentTracking();

            XmlDocument xmlDoc = new XmlDocument();
            // Working on a loaded copy lets the Pack elements be removed without touching the
            // request document, whose packs ConvertSalesOrder still reads afterwards.
            xmlDoc.LoadXml(xmlShipmentNode.OuterXml);

            try
            {
                string sSalesOrderNumber = GetSalesOrderNumber(xmlPI);

                if (!string.IsNullOrEmpty(sSalesOrderNumber))
                {
                    // Removing Pack nodes to prevent errors
                    while (xmlDoc.SelectSingleNode("Shipment/Pack") != null)
                    {
                        XmlNode nOffendingNode = xmlDoc.SelectSingleNode("Shipment/Pack");
                        xmlDoc.SelectSingleNode("Shipment").RemoveChild(nOffendingNode);
                    }

                    LogTrace("AddTrackingNumbers();eoShipmentTracking.Add();" + EverestConsts.enumDocumentTypes.dtSalesOrder.ToString() + ";" + sSalesOrderNumber + ";" + xmlDoc.OuterXml + ";" + "true");

                    string response = eoS.Add(_sUid, EverestConsts.enumDocumentTypes.dtSalesOrder, sSalesOrderNumber, xmlDoc.OuterXml, true);

                    LogTrace("Result" + response);
                }


            }
            catch (Exception ex)
            {
                LogTrace("Unable to add tracking number: " + ex.Message);
                string sEverestError = GetEverestError(ex.Message);
                if (string.IsNullOrEmpty(sEverestError))
                {
                    sEverestError = ex.Message;
                }

                string sMsg;

                // The indexer looks only at direct children of the original Shipment element.
                if (xmlShipmentNode["ShipmentTrackingNo"] == null)
                {
                    sMsg = "Unable to add tracking number, " + sEverestError;
                }
                else
                {
                    sMsg = "Unable to add tracking number: " + xmlShipmentNode["ShipmentTrackingNo"].InnerText + ".  " + sEverestError;
                }
                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_WARNING, sMsg);

            }
        }

        /// <summary>
        /// Commits the shipped quantities on the linked sales order, then converts the order into a
        /// sales invoice and records the new DocumentNo in an information status. It does nothing
        /// when GetSalesOrderNumber finds no single order. An exception from either call propagates
        /// to the export handler.
        /// </summary>
        private void ConvertSalesOrder(XmlNode xmlTxn, XmlNode xmlPI)
        {
            XmlDocument xmlCommit = new XmlDocument();
            XmlDocument xmlConvert = new XmlDocument();
            XmlDocument xmlResponse = new XmlDocument();
           
            string sSalesOrderNumber = GetSalesOrderNumber(xmlPI);

            if (sSalesOrderNumber != String.Empty)
            {
                eoSalesDocument eoSD = new eoSalesDocument();

                // Create Commit Xml, and Conver Xml
                CreateCommitAndConvertXml(xmlCommit, xmlConvert, xmlTxn, sSalesOrderNumber);


                LogTrace("ConvertSalesOrder();eoSalesDocument.CommitQuantity();" + xmlCommit.OuterXml + ";" + "false");


                // The commit is sent before Convert, and both documents carry the same item
                // sequences built by CreateCommitAndConvertXml.
                string commitResponse = eoSD.CommitQuantity(_sUid, xmlCommit.OuterXml, false);
                LogTrace("Result:" + commitResponse);



                // Convert to a Sales Invoice
                LogTrace("ConvertSalesOrder();eoSalesDocument.Convert();" + EverestConsts.enumDocumentTypes.dtSalesOrder.ToString() + ";" + sSalesOrderNumber + ";" + "true" + xmlConvert.OuterXml);

                // Convert is called through the IeoSalesDocument interface. Its result must
                // contain a DocumentNo element, which the status below reads.
                commitResponse = ((IeoSalesDocument)eoSD).Convert(_sUid, EverestConsts.enumDocumentTypes.dtSalesOrder, sSalesOrderNumber, true, xmlConvert.OuterXml);

                LogTrace("Result:" + commitResponse);

                xmlResponse.LoadXml(commitResponse);

                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION, "Sales order " + sSalesOrderNumber + " converted to sales invoice " + xmlResponse.SelectSingleNode("//DocumentNo").InnerText);

            }
        }

        /// <summary>
        /// Builds two documents from every ConvertedItem in the transaction. For items with
        /// Sequence 1 and 2, the convert document is ConvertLineItems holding Sequence 1 and
        /// Sequence 2. The commit document is CommitQuantity with DocumentType 8, the sales order
        /// number and one CommittedItem per item. Each CommittedItem holds the item's Sequence and
        /// the StockBinCode and AttachQuantity from its first StockUnit's Quantity.
        /// </summary>
        private void CreateCommitAndConvertXml(XmlDocument xmlCommitDoc, XmlDocument xmlConvertDoc, XmlNode xmlTxn, string sSalesOrderNumber)
        {
            MemoryStream stream = new MemoryStream();
            MemoryStream streamConvert = new MemoryStream();
            XmlWriter writer = XmlWriter.Create(stream);
            XmlWriter writerConvert = XmlWriter.Create(streamConvert);

            writerConvert.WriteStartElement("ConvertLineItems");
            writer.WriteStartElement("CommitQuantity");
            writer.WriteElementString("DocumentType", "8");
            writer.WriteElementString("DocumentNo", sSalesOrderNumber);
            writer.WriteStartElement("CommittedItems");

            // //ConvertedItem searches the whole document. Each item must have Sequence,
            // StockBinCode and AttachQuantity, or reading their InnerText throws.
            foreach (XmlNode node in xmlTxn.SelectNodes("//ConvertedItem"))
            {
                writerConvert.WriteElementString("Sequence", node["Sequence"].InnerText);

                writer.WriteStartElement("CommittedItem");
                writer.WriteElementString("Sequence", node["Sequence"].InnerText);
                writer.WriteStartElement("StockUnits");
                writer.WriteStartElement("StockUnit");
                writer.WriteStartElement("CommitInventoried");
                writer.WriteElementString("StockBinCode", node.SelectSingleNode("StockUnits/StockUnit/Quantity/StockBinCode").InnerText);
                writer.WriteElementString("AttachQuantity", node.SelectSingleNode("StockUnits/StockUnit/Quantity/AttachQuantity").InnerText);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            // These closes end ConvertLineItems, then CommittedItems and CommitQuantity, and must
            // match the start calls above for the documents to load.
            writerConvert.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writerConvert.Flush();
            writer.Flush();
            streamConvert.Position = 0;
            stream.Position = 0;
            xmlConvertDoc.Load(streamConvert);
            xmlCommitDoc.Load(stream);

        }

        /// <summary>
        /// Collects one entry for each LineItem, each taken from that line's SO element. It
        /// returns an empty string when there is no LineItem. LineItems with no SO element throw.
        /// </summary>
        private string GetSalesOrderNumber(XmlNode xmlTxn)
        {
            List<string> lSalesOrders = new List<string>();
            string sSO = string.Empty;

            // //LineItem is searched from the document root. A LineItem without an SO child throws
            // when its text is read.
            foreach (XmlNode node in xmlTxn.SelectNodes("//LineItem"))
            {
                lSalesOrders.Add(node.SelectSingleNode("SO").InnerText);
              
            }

            // Check to make sure there is a SO
            if (lSalesOrders.Count == 0)
            {
                return "";
            }
            // Every line must name the same order. With SO values 500 and 500 the result is 500.
            // With 500 and 501 a warning is recorded and the empty result makes the callers skip
            // tracking and conversion.
            sSO = lSalesOrders[0];

            //Check to make sure there isn't more then one SO (currently we don't support)
            foreach (string sSalesOrder in lSalesOrders)
            {
                if (sSO != sSalesOrder) 
                {
                    WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_WARNING, "Multiple sales orders linked from purchase order; only one SO can be linked from a PO to convert on export");
                    sSO = string.Empty;
                    break;
                }
                
            }

            return sSO;
        }

        /// <summary>
        /// Reads the PurchaseConversion flag. Only the exact text YES, case included, returns true,
        /// and a missing element returns false.
        /// </summary>
        private bool DoSalesOrderConversion(XmlNode xmlTxn)
        {
            bool bDoSalesOrderConversion = false;

            XmlNode node = xmlTxn.SelectSingleNode(".//ConvertPurchase/PurchaseConversion");
            if (node != null)
            {
                if (node.InnerText == "YES")
                {
                    bDoSalesOrderConversion = true;
                }

                // The flag element is removed from its ConvertPurchase parent after it is read.
                node.ParentNode.RemoveChild(node);
            }

            return bDoSalesOrderConversion;
        }

        /// <summary>
        /// Returns whether a ShipToCode exists anywhere in the transaction. When it does, the
        /// transaction's ShipToAddress, if it has one, is removed as a side effect.
        /// </summary>
        private bool HasShipToCode(XmlNode xmlTxn)
        {
            if(xmlTxn.SelectSingleNode(".//ShipToCode") == null)
            {
                return false;
            }

            XmlNode xShipToAddress = xmlTxn.SelectSingleNode(".//ShipToAddress");
            if (xShipToAddress != null)
            {
                xShipToAddress.ParentNode.RemoveChild(xShipToAddress);
            }
            return true;
        }

        /// <summary>
        /// Creates the first Address in the transaction as a customer shipping address. It returns a
        /// copy of the transaction with the new ShipToCode placed right after CustomerCode and the
        /// inline ShipToAddress removed. The original node is left unchanged.
        /// </summary>
        private XmlNode ExportAddress(XmlNode xmlTxn)
        {
            XmlNode xAddress = xmlTxn.SelectSingleNode(".//Address");
            XmlDocument xmlTxnCopy = new XmlDocument();
            XmlDocument xDoc = new XmlDocument();

            eoAddress eoA = new eoAddress();

            xmlTxnCopy.LoadXml(xmlTxn.OuterXml);

            LogTrace("ExportAddress();eoAddress.Create();" + xAddress.OuterXml + ";" + EverestConsts.enumAddressTypes.atCustomerShipping.ToString() + ";" + "true");

            // Creates the address as a customer shipping address. The AddressCode in the response
            // becomes the transaction's new ShipToCode.
            string sResponse = eoA.Create(_sUid, xAddress.OuterXml, EverestConsts.enumAddressTypes.atCustomerShipping, true);

            LogTrace("Result:" + sResponse);

            xDoc.LoadXml(sResponse);

            // The copy's root must be the Transaction, whose first child is the SalesDocument, and
            // CustomerCode must be a direct child of that SalesDocument, because InsertAfter needs
            // its reference node inside the same parent.
            xmlTxnCopy.DocumentElement.FirstChild.InsertAfter(xmlTxnCopy.CreateElement("ShipToCode"), xmlTxnCopy.SelectSingleNode(EVEREST_CUSTOMER));

            xmlTxnCopy.SelectSingleNode("//ShipToCode").InnerText = xDoc.SelectSingleNode("//AddressCode").InnerText;
            // ShipToAddress must be a direct child of Transaction/SalesDocument for RemoveChild to
            // succeed.
            xmlTxnCopy[XML_ELEMENT_TRANSACTION]["SalesDocument"].RemoveChild(xmlTxnCopy.SelectSingleNode("//ShipToAddress"));
            
            return xmlTxnCopy.DocumentElement;
        }

        #endregion

        #region Import Transaction Functions
        /// <summary>
        /// For each invoice id: create the Transaction wrapper, retrieve the manual document, add
        /// its contact and ship-to addresses and its tracking element to the retrieved XML, then
        /// copy that XML into the wrapper. One information status is recorded per invoice.
        /// </summary>
        private void ImportSalesInvoices(XmlDocument xmlOutput)
        {
            //Setup
            eoManualDocument eoMD = new eoManualDocument();

            //Retrieve input from XML for searching
            foreach (string sTxnId in _InvoiceTxnIds)
            {
                XmlDocument docResponse = new XmlDocument();
                XmlNode xmlNode = CreateTransactionNode(xmlOutput, sTxnId, IMPORT_DOC_TYPE_INV);

                LogTrace("ImportSalesInvoices();eoManualDocument.Retrieve();" + EverestConsts.enumDocumentTypes.dtSalesInvoice.ToString() + ";" + sTxnId);
                string sResponse = eoMD.Retrieve(_sUid, EverestConsts.enumDocumentTypes.dtSalesInvoice, sTxnId);
                LogTrace("Result:" + sResponse);

                docResponse.LoadXml(sResponse);

                //Document return all inner contents
                ImportTransactionAddresses(docResponse);
                // Only sales invoices get tracking data; the purchase order and ASN import paths
                // skip this step.
                ImportTrackingNumber(docResponse, sTxnId);

                // ImportNode copies the retrieved root into the output document, because a node
                // from another document cannot be appended directly.
                xmlNode.AppendChild(xmlOutput.ImportNode(docResponse.DocumentElement, true));

                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION, "Sales Invoice imported successfully");

            }
        }

        //ASN Sales Order 88
        private void ImportASNSOs(XmlDocument xmlOutput)
        {
            //Setup
            eoSalesDocument eoSD = new eoSalesDocument();

            //Retrieve input from XML for searching
            foreach (string sTxnId in _ASN_SOTxnIds)
            {
                XmlDocument docResponse = new XmlDocument();
                XmlNode xmlNode = CreateTransactionNode(xmlOutput, sTxnId, IMPORT_DOC_TYPE_ASN_SO);

                LogTrace("ImportASNSOs();eoSalesDocument.GetCartonDetails();" + EverestConsts.enumDocumentTypes.dtSalesOrder.ToString() + ";" + sTxnId);
                // ASN sales orders are imported as carton details rather than as the full
                // document, and they get addresses but no tracking.
                string sResponse = eoSD.GetCartonDetails(_sUid, EverestConsts.enumDocumentTypes.dtSalesOrder, sTxnId);
                LogTrace("Result:" + sResponse);

                docResponse.LoadXml(sResponse);

                //Document return all inner contents
                ImportTransactionAddresses(docResponse);

                xmlNode.AppendChild(xmlOutput.ImportNode(docResponse.DocumentElement, true));

                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION, "ASN imported successfully");

            }
        }

        //ASN Sales Invoice 99
        private void ImportASNInvs(XmlDocument xmlOutput)
        {
            //Setup
            eoSalesDocument eoSD = new eoSalesDocument();

            //Retrieve input from XML for searching
            foreach (string sTxnId in _ASN_InvTxnIds)
            {
                XmlDocument docResponse = new XmlDocument();
                XmlNode xmlNode = CreateTransactionNode(xmlOutput, sTxnId, IMPORT_DOC_TYPE_ASN_INV);

                LogTrace("ImportASNInvs();eoSalesDocument.GetCartonDetails();" + EverestConsts.enumDocumentTypes.dtSalesInvoice.ToString() + ";" + sTxnId);
                // ASN sales invoices are imported the same way, as carton details of the sales
                // invoice with addresses added.
                string sResponse = eoSD.GetCartonDetails(_sUid, EverestConsts.enumDocumentTypes.dtSalesInvoice, sTxnId);
                LogTrace("Result:" + sResponse);

                docResponse.LoadXml(sResponse);

                //Document return all inner contents
                ImportTransactionAddresses(docResponse);

                xmlNode.AppendChild(xmlOutput.ImportNode(docResponse.DocumentElement, true));

                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION, "ASN imported successfully");

            }
        }

        /// <summary>
        /// Retrieves each purchase order and adds its addresses. The ids come from keys that carry
        /// the purchase order prefix.
        /// </summary>
        private void ImportPurchaseOrders(XmlDocument xmlOutput)
        {
            //Setup
            eoPurchaseDocument eoPD = new eoPurchaseDocument();

            //Retrieve input from XML for searching
            foreach (string sTxnId in _PurchaseOrderTxnIds)
            {
                XmlDocument docResponse = new XmlDocument();
                XmlNode xmlNode = CreateTransactionNode(xmlOutput, sTxnId, IMPORT_DOC_TYPE_PO);

                LogTrace("ImportPurchaseOrders();eoPurchaseDocument.Retrieve();" + EverestConsts.enumDocumentTypes.dtPurchaseOrder.ToString() + ";" + sTxnId);
                string sResponse = eoPD.Retrieve(_sUid, EverestConsts.enumDocumentTypes.dtPurchaseOrder, sTxnId);
                LogTrace("Result:" + sResponse);

                docResponse.LoadXml(sResponse);
                ImportTransactionAddresses(docResponse);
                xmlNode.AppendChild(xmlOutput.ImportNode(docResponse.DocumentElement, true));

                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION, "Purchase Order imported successfully");
            }
        }

        /// <summary>
        /// Adds the Transaction wrapper for one imported document to the document's root element.
        /// The key is the type code, a dash and the id, for example "99-12345". This is the same
        /// form that ParseTransactionKeyValues accepts.
        /// </summary>
        private XmlNode CreateTransactionNode(XmlDocument xmlTransactions, string sTxnId, string sDocType)
        {
            XmlNode xmlNode = xmlTransactions.CreateElement(XML_ELEMENT_TRANSACTION);

            XmlAttribute xmlAttId = xmlTransactions.CreateAttribute(XML_ELEMENT_TRANSACTIONID);
            xmlAttId.Value = sTxnId;

            XmlAttribute xmlAttKey = xmlTransactions.CreateAttribute(XML_ELEMENT_TRANSACTIONKEY);
            xmlAttKey.Value = sDocType + "-" + sTxnId;

            xmlNode.Attributes.Append(xmlAttKey);
            xmlNode.Attributes.Append(xmlAttId);
            xmlTransactions.DocumentElement.AppendChild(xmlNode);
            return xmlNode;
        }

        /// <summary>
        /// The contact address is added first, then the ship-to address. Each is appended at the
        /// end of the root, so they follow the document data in that order.
        /// </summary>
        private void ImportTransactionAddresses(XmlDocument xmlTxn)
        {
            ImportTransactionAddress(xmlTxn, AddressType.Contact);
            ImportTransactionAddress(xmlTxn, AddressType.ShipTo);
        }

        /// <summary>
        /// Finds the address code with //, so the first ShipToCode or ContactCode anywhere in the
        /// document is used, including any in elements appended earlier. It retrieves that address,
        /// splits its AddressInfo Address text into numbered lines and appends the result inside a
        /// ShipToAddress or ContactAddress element. When no code is found, no call is made and
        /// nothing is appended.
        /// </summary>
        private void ImportTransactionAddress(XmlDocument xmlTxn, AddressType type)
        {
            string aId = string.Empty;
            XmlDocument docResponse = new XmlDocument();
            XmlNode xmlADD;

            eoAddress eoA = new eoAddress();

            switch(type)
            {
                case AddressType.ShipTo:
                    xmlADD = xmlTxn.CreateElement("ShipToAddress");
                    if (xmlTxn.SelectSingleNode("//ShipToCode") != null)
                    {
                        aId = xmlTxn.SelectSingleNode("//ShipToCode").InnerText;
                    }
                    break;
                case AddressType.Contact:
                    xmlADD = xmlTxn.CreateElement("ContactAddress");
                    if (xmlTxn.SelectSingleNode("//ContactCode") != null)
                    {
                        aId = xmlTxn.SelectSingleNode("//ContactCode").InnerText;
                    }
                    break;
                default:
                    xmlADD = xmlTxn.CreateElement("Address");
                    break;
            }

            // An empty code means the document named no address of this kind.
            if (aId != String.Empty)
            {
                LogTrace("ImportTransactionAddress();eoAddress.Retrieve();" + aId);
                string sResponse = eoA.Retrieve(_sUid, aId);
                LogTrace("Result:" + sResponse);

                // The response must contain an AddressInfo element; it is handed to
                // ParseAddressLines, which reads that element's Address child.
                docResponse.LoadXml(sResponse);

                // Parse out the address info because it is combined into one element

                ParseAddressLines(docResponse, docResponse.SelectSingleNode("//AddressInfo"));

                xmlADD.AppendChild(xmlTxn.ImportNode(docResponse.DocumentElement, true));

                xmlTxn.DocumentElement.AppendChild(xmlADD);
            }
        }

        /// <summary>
        /// Asks for the sales invoice's shipment tracking. When a response comes back, its root is
        /// wrapped in a Tracking element appended to the invoice document.
        /// </summary>
        private void ImportTrackingNumber(XmlDocument xmlTxn, string sTxnId)
        {
            XmlDocument xDoc = new XmlDocument();
            eoShipmentTracking eoS = new eoShipmentTracking();
            string sResponse = string.Empty;

            LogTrace("eoShipmentTracking.Get();" + sResponse);

            sResponse = eoS.Get(_sUid, EverestConsts.enumDocumentTypes.dtSalesInvoice, sTxnId);

            LogTrace("Result:" + sResponse);
            
            // A null response adds nothing. Any other response must be well-formed XML for LoadXml
            // to succeed.
            if(sResponse != null)
            {
                xDoc.LoadXml(sResponse); //Tracking number only allows one final output, so no need for ImportNode()
                XmlNode xdNode = xmlTxn.CreateElement("Tracking");
                xdNode.AppendChild(xmlTxn.ImportNode(xDoc.DocumentElement, true)); //import requires element reference
                xmlTxn.DocumentElement.AppendChild(xdNode);
            }
            

        }

        /*
         * Takes a xml response from Everest as the first parameter, and the node that has the address data as the
         * second parameter and parses the data out into Address1 - Address n sub nodes
         */
        private void ParseAddressLines(XmlDocument doc, XmlNode xmlAddressNode)
        {
            
            //The Address element holds all address lines in one value, separated by \r or \n.
            //Each line is written to its own Address1 - Address n element and the combined element is removed.
            if (xmlAddressNode.SelectSingleNode(XML_ELEMENT_ADDRESS) != null)
            {
                // Parse out the address info because it is combined into one element
                string[] delimiters = new string[] { "\r", "\n" };
                // Lines are split on both CR and LF with empty parts dropped, and each part is
                // trimmed. For example, Line A, CR LF, Line B gives Address1 Line A and Address2
                // Line B.
                int count = 1;
                foreach (string s in xmlAddressNode[XML_ELEMENT_ADDRESS].InnerText.Split(delimiters, StringSplitOptions.RemoveEmptyEntries))
                {
                    string sAddressElement = XML_ELEMENT_ADDRESS + count.ToString();
                    // Add new elements for Address1, Address2, Address3........Address n where n is the number of sub nodes in Address
                    xmlAddressNode.AppendChild(doc.CreateElement(sAddressElement));
                    // The indexer returns the first child with this name, so the node must not
                    // already hold an element such as Address1.
                    xmlAddressNode[sAddressElement].InnerText = s.Trim();
                    count++;
                }
                // The combined element is removed only after all numbered elements are written. A
                // node without an Address child is left unchanged.
                xmlAddressNode.RemoveChild(xmlAddressNode.SelectSingleNode(XML_ELEMENT_ADDRESS));
            }
        }

        #endregion
        #region Query Functions
        /// <summary>
        /// Lists addresses, filtered on Company by the name criteria. The first query is sent with
        /// RowCount 0. When its trimmed answer is exactly an empty List element, the same query is
        /// sent again with RowCount 100000. When there are results, an empty element named after
        /// the partner type, such as CUSTOMER, is put first in the List, and the Address text of
        /// each ADDRESS element is split into numbered lines.
        /// </summary>
        private XmlNode ListAddresses()
        {
            //Setup
            XmlDocument queryLimited;
            XmlDocument queryAll;
            XmlDocument xmlOutput = new XmlDocument();

            //using object
            eoAddress eo = new eoAddress();

            //Populate XML with required information
            queryLimited = CreateQuery(QueryType.Addresses, "0");
            queryAll = CreateQuery(QueryType.Addresses, "100000");

            LogTrace("ListAddresses();eoAddress.List();" + queryLimited.OuterXml);

            string sResponse = eo.List(_sUid, queryLimited.OuterXml);

            LogTrace("Result:" + sResponse);

            // Only this exact text triggers the retry. Any other empty form, such as a
            // self-closing List, is loaded as it is.
            if(sResponse.Trim() == "<List></List>")
            {
                LogTrace("ListAddresses();eoAddress.List();" + queryAll.OuterXml);

                sResponse = eo.List(_sUid, queryAll.OuterXml);

                LogTrace("Result:" + sResponse);
            }
            
            xmlOutput.LoadXml(sResponse);

            if (xmlOutput.DocumentElement.HasChildNodes == true)
            {
                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION, "Address query successful");
                xmlOutput.DocumentElement.PrependChild(xmlOutput.CreateElement(_PartnerType));
                // Iterate the address nodee and parse out each address section of it
                foreach (XmlNode xmlAddressNode in xmlOutput.SelectNodes("//ADDRESS"))
                {
                    ParseAddressLines(xmlOutput, xmlAddressNode);
                }
            }
            else
            {
                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION, "Search did not find any matching addresses in Everest");
            }

            return xmlOutput.DocumentElement;
        }

        /// <summary>
        /// Lists items filtered on Code, using the same two-step RowCount query as ListAddresses,
        /// and returns the List unchanged.
        /// </summary>
        private XmlNode ListItems()
        {
            //Setup
            XmlDocument queryLimited;
            XmlDocument queryAll;
            XmlDocument xmlOutput = new XmlDocument();

            //initialize object
            eoItems eo = new eoItems();

            //Populate XML with required information
            queryLimited = CreateQuery(QueryType.Items, "0");
            queryAll = CreateQuery(QueryType.Items, "100000");

            LogTrace("ListItems();eoItems.List();" + queryLimited.OuterXml);

            string sResponse = eo.List(_sUid, queryLimited.OuterXml);

            LogTrace("Result:" + sResponse);

            if (sResponse.Trim() == "<List></List>")
            {
                LogTrace("ListItems();eoItems.List();" + queryAll.OuterXml);
                sResponse = eo.List(_sUid, queryAll.OuterXml);
                LogTrace("Result:" + sResponse);
            }
            
            xmlOutput.LoadXml(sResponse);

            if(xmlOutput.DocumentElement.HasChildNodes == true)
            {
                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION, "Item query successful");
            }
            else
            {
                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION, "Search did not find any matching items in Everest");
            }

            return xmlOutput.DocumentElement;
        }

        /// <summary>
        /// Lists customers or vendors filtered on Account, with the same two-step RowCount query,
        /// choosing the API object by _PartnerType.
        /// </summary>
        private XmlNode ListPartners()
        {
            //Setup
            XmlDocument queryLimited, queryAll;
            string sResponse = string.Empty;

            XmlDocument xmlOutput = new XmlDocument();

            queryLimited = CreateQuery(QueryType.Partners, "0");
            queryAll = CreateQuery(QueryType.Partners, "100000");

            // Only CUSTOMER and VENDOR load a response into xmlOutput, and the child check below
            // needs that loaded root element.
            if (_PartnerType == PARTNERTYPE_CUSTOMER)
            {
                eoCustomer eoC = new eoCustomer();

                LogTrace("ListPartners();eoCustomer.List();" + queryLimited.OuterXml);

                sResponse = eoC.List(_sUid, queryLimited.OuterXml);
                LogTrace("Result:" + sResponse);

                if (sResponse.Trim() == "<List></List>")
                {
                    LogTrace("ListPartners();eoCustomer.List();" + queryAll.OuterXml);

                    sResponse = eoC.List(_sUid, queryAll.OuterXml);

                    LogTrace("Result:" + sResponse);
                }

                xmlOutput.LoadXml(sResponse);
            }
            else if (_PartnerType == PARTNERTYPE_VENDOR)
            {
                //Populate XML with required information
                eoVendor eoV = new eoVendor();

                LogTrace("ListPartners();eoVendor.List();" + queryLimited.OuterXml);

                sResponse = eoV.List(_sUid, queryLimited.OuterXml);

                LogTrace("Result:" + sResponse);

                if (sResponse.Trim() == "<List></List>")
                {
                    LogTrace("ListPartners();eoVendor.List();" + queryAll.OuterXml);

                    sResponse = eoV.List(_sUid, queryAll.OuterXml);

                    LogTrace("Result:" + sResponse);
                }

                xmlOutput.LoadXml(sResponse);               
            }
  

            if(xmlOutput.DocumentElement.HasChildNodes == true)
            {
                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION, "Partner query successful");
            }
            else
            {
                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION, "Search did not find any matching partners in Everest");
            }

            return xmlOutput.DocumentElement;
        }

        /// <summary>
        /// Lists purchase orders with the name, number and date conditions. WriteTransactions later
        /// reads the PO, Date, Amount and Account of each returned PurchaseOrder element.
        /// </summary>
        private XmlNode ListPurchaseOrders()
        {
            //Setup
            XmlDocument queryLimited;
            XmlDocument queryAll;
            XmlDocument xmlOutput = new XmlDocument();

            eoPurchaseDocument eoPD = new eoPurchaseDocument();

            //Populate XML with required information in both limited and all formats.
            queryLimited = CreateQuery(QueryType.PurchaseOrder, "0");
            queryAll = CreateQuery(QueryType.PurchaseOrder, "100000");

            LogTrace("ListPurchaseOrders();eoPurchaseDocument.List();" + EverestConsts.enumDocumentTypes.dtPurchaseOrder.ToString() + ";" + queryLimited.OuterXml);

            string sResponse = eoPD.List(_sUid, EverestConsts.enumDocumentTypes.dtPurchaseOrder, queryLimited.OuterXml);

            LogTrace("Result:" + sResponse);

            if (sResponse.Trim() == "<List></List>")
            {
                LogTrace("ListPurchaseOrders();eoPurchaseDocument.List();" + EverestConsts.enumDocumentTypes.dtPurchaseOrder.ToString() + ";" + queryAll.OuterXml);

                sResponse = eoPD.List(_sUid, EverestConsts.enumDocumentTypes.dtPurchaseOrder, queryAll.OuterXml);

                LogTrace("Result:" + sResponse);
            }

            xmlOutput.LoadXml(sResponse);

            if (xmlOutput.DocumentElement.HasChildNodes == true)
            {
                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION, "Purchase order query successful");
            }
            else
            {
                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION, "Search did not find any matching purchase orders in Everest");
            }

            return xmlOutput.DocumentElement;
        }

        /// <summary>
        /// Lists sales invoices with the name, number and date conditions, numbered by the SI
        /// column. WriteTransactions later reads each SalesInvoice element.
        /// </summary>
        private XmlNode ListSalesInvoices()
        {
            //Setup
            XmlDocument queryLimited;
            XmlDocument queryAll;
            XmlDocument xmlOutput = new XmlDocument();

            eoManualDocument eoMD = new eoManualDocument();

            //Populate XML with required information
            queryLimited = CreateQuery(QueryType.SalesInvoice, "0");
            queryAll = CreateQuery(QueryType.SalesInvoice, "100000");

            LogTrace("ListSalesInvoices();eoManualDocument.List();" + EverestConsts.enumDocumentTypes.dtSalesInvoice.ToString() + ";" + queryLimited.OuterXml);

            string sResponse = eoMD.List(_sUid, EverestConsts.enumDocumentTypes.dtSalesInvoice, queryLimited.OuterXml);

            LogTrace("Result:" + sResponse);

            if (sResponse.Trim() == "<List></List>")
            {
                LogTrace("ListSalesInvoices();eoManualDocument.List();" + EverestConsts.enumDocumentTypes.dtSalesInvoice.ToString() + ";" + queryAll.OuterXml);

                sResponse = eoMD.List(_sUid, EverestConsts.enumDocumentTypes.dtSalesInvoice, queryAll.OuterXml);

                LogTrace("Result:" + sResponse);
            }            

            xmlOutput.LoadXml(sResponse);

            if(xmlOutput.DocumentElement.HasChildNodes == true)
            {
                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION, "Sales Invoice query successful");
            }
            else
            {
                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION, "Search did not find any matching sales invoices in Everest");
            }

            return xmlOutput.DocumentElement;
        }

        /// <summary>
        /// Lists ASN sales orders or ASN sales invoices through the sales document object, using
        /// the same two-step RowCount query, then renames the document tags by text replacement.
        /// </summary>
        private XmlNode ListASNs(EverestConsts.enumDocumentTypes docType)
        {
            //Setup
            XmlDocument queryLimited;
            XmlDocument queryAll;

            eoSalesDocument eoSD = new eoSalesDocument();

            XmlDocument xmlOutput = new XmlDocument();

            if (docType == EverestConsts.enumDocumentTypes.dtSalesOrder)
            {
                //Populate XML with required information
                queryLimited = CreateQuery(QueryType.ASN_SOs, "0");
                queryAll = CreateQuery(QueryType.ASN_SOs, "100000");
            }
            else
            {
                //Populate XML with required information
                queryLimited = CreateQuery(QueryType.ASN_Invs, "0");
                queryAll = CreateQuery(QueryType.ASN_Invs, "100000");
            }

            LogTrace("ListASNs();eoSalesDocument.List();" + docType.ToString() + ";" + queryLimited.OuterXml);

            string sResponse = eoSD.List(_sUid, docType, queryLimited.OuterXml);

            LogTrace("Result:" + sResponse);

            if (sResponse.Trim() == "<List></List>")
            {
                LogTrace("ListASNs();eoSalesDocument.List();" + docType.ToString() + ";" + queryAll.OuterXml);

                sResponse = eoSD.List(_sUid, docType, queryAll.OuterXml);

                LogTrace("Result:" + sResponse);
            }

            // The tags are renamed so that WriteTransactions, which searches the whole
            // TransactionList with //, can tell these apart from the SalesInvoice elements that
            // ListSalesInvoices adds when DOCUMENTTYPE is ALL. Without the rename, ASN invoices
            // would also be listed as invoices. Only tags written exactly as <SalesOrder> and
            // </SalesOrder>, or the SalesInvoice pair, with no attributes, are replaced.
            if (docType == EverestConsts.enumDocumentTypes.dtSalesOrder)
            {
                // SO is returned as <SalesOrder> in ASN response
                sResponse = sResponse.Replace("<SalesOrder>", "<SalesOrderASN>");
                sResponse = sResponse.Replace("</SalesOrder>", "</SalesOrderASN>");
            }
            else if (docType == EverestConsts.enumDocumentTypes.dtSalesInvoice)
            {
                // SI is returned as <SalesInvoice> in ASN response
                sResponse = sResponse.Replace("<SalesInvoice>", "<SalesInvoiceASN>");
                sResponse = sResponse.Replace("</SalesInvoice>", "</SalesInvoiceASN>");
            }

            xmlOutput.LoadXml(sResponse);

            if(xmlOutput.DocumentElement.HasChildNodes == true)
            {
                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION, "ASN query successful");
            }
            else
            {
                WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_INFORMATION, "Search did not find any matching ASNs in Everest");
            }

            return xmlOutput.DocumentElement;
        }

        /// <summary>
        /// Assembles Query with RowCount, SelectColumns and Conditions children. The columns and
        /// conditions are built in documents of their own and imported, because a node cannot be
        /// appended across documents.
        /// </summary>
        private XmlDocument CreateQuery(QueryType type, string sNumber)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement xRoot = doc.CreateElement(XML_ELEMENT_QUERY);
            doc.AppendChild(xRoot);

            XmlElement xRowCount = doc.CreateElement(XML_ELEMENT_ROWCOUNT);
            xRowCount.InnerText = sNumber;
            xRoot.AppendChild(xRowCount);

            xRoot.AppendChild(doc.ImportNode(CreateQueryColumns(type), true));

            xRoot.AppendChild(doc.ImportNode(CreateQueryConditions(type), true));

            return doc;
        }

        /// <summary>
        /// Writes the SelectColumn list for the query type; for Items that is Code and Description.
        /// The ASN_SOs list adds PO so that WriteTransactions can output the customer PO number.
        /// </summary>
        private XmlNode CreateQueryColumns(QueryType type)
        {
            MemoryStream stream = new MemoryStream();
            XmlWriter columnWriter = XmlWriter.Create(stream);
            XmlDocument xDoc = new XmlDocument();

            //Columns node is required but can be empty
            columnWriter.WriteStartElement(XML_ELEMENT_SELECTCOLUMNS);

            switch (type)
            {
                case QueryType.Addresses:
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_ADDRESSCODE);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_ACCOUNTCODE);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_COMPANY);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_ADDRESS);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_CITY);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_STATE);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_ZIP);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_COUNTRY);
                    break;
                case QueryType.Items:
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_CODE);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_DESCRIPTION);
                    break;
                case QueryType.Partners:
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_ACCOUNT);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_ACCOUNTNAME);
                    break;
                case QueryType.PurchaseOrder:
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_PO);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_ACCOUNT);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_VENDOR);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_DATE);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_AMOUNT);
                    break;
                case QueryType.SalesInvoice:
                case QueryType.ASN_Invs:
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_SI);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_CUSTOMER);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_ACCOUNT);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_DATE);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_AMOUNT);
                    break;
                case QueryType.ASN_SOs:
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_SO);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_CUSTOMER);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_ACCOUNT);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_DATE);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_AMOUNT);
                    columnWriter.WriteElementString(XML_ELEMENT_SELECTCOLUMN, XML_ELEMENT_PO);
                    break;
            }

            columnWriter.WriteEndElement();
            columnWriter.Flush();
            stream.Position = 0;
            xDoc.Load(stream);

            return xDoc.DocumentElement;
        }

        /// <summary>
        /// Writes the Conditions element, which is left empty when no filter applies. Addresses,
        /// items and partners filter one name column. The transaction types combine the name filter
        /// on Account with number and date ranges.
        /// </summary>
        private XmlElement CreateQueryConditions(QueryType type)
        {
            MemoryStream stream = new MemoryStream();
            XmlWriter conditionWriter = XmlWriter.Create(stream);
            XmlDocument xDoc = new XmlDocument();

            //Conditions node is required even if no conditions are passed in.
            conditionWriter.WriteStartElement(XML_ELEMENT_CONDITIONS);

            switch (type)
            {
                case QueryType.Addresses:
                    QueryConditionWriter(conditionWriter, XML_ELEMENT_COMPANY);
                    break;
                case QueryType.Items:
                    QueryConditionWriter(conditionWriter, XML_ELEMENT_CODE);
                    break;
                case QueryType.Partners:
                    QueryConditionWriter(conditionWriter, XML_ELEMENT_ACCOUNT);
                    break;
                case QueryType.PurchaseOrder:
                case QueryType.SalesInvoice:
                case QueryType.ASN_SOs:
                case QueryType.ASN_Invs:
                    TransactionConditionWriter(conditionWriter, type);
                    break;

            }

            conditionWriter.WriteEndElement();
            conditionWriter.Flush();
            stream.Position = 0;
            xDoc.Load(stream);
            return xDoc.DocumentElement;
        }

        /// <summary>
        /// Writes the name filter on sColumnName and returns whether anything was written. RANGE
        /// writes ge for the from name and le for the to name, skipping either one when it is
        /// empty. CONTAINS writes lk when the search string is not empty. Any other criteria writes
        /// nothing. For RANGE from A to M on Company, the output is Condition Company ge A, then
        /// Operator AND, then Condition Company le M.
        /// </summary>
        private bool QueryConditionWriter(XmlWriter conditionWriter, string sColumnName)
        {
            bool bConditionWritten = false;

            if (_MatchCriteria == MATCHCRITERIA_RANGE)
            {
                if (_sMatchRangeFromName != string.Empty)
                {
                    WriteCondition(conditionWriter, sColumnName, QUERY_OPERATOR_GREATEREQUAL, _sMatchRangeFromName, bConditionWritten);
                    bConditionWritten = true;
                }

                if (_sMatchRangeToName != string.Empty)
                {
                    WriteCondition(conditionWriter, sColumnName, QUERY_OPERATOR_LESSEQUAL, _sMatchRangeToName, bConditionWritten);
                    bConditionWritten = true;
                }
            }
            else if (_MatchCriteria == MATCHCRITERIA_CONTAINS && _sMatchSearchString != string.Empty)
            {
                WriteCondition(conditionWriter, sColumnName, QUERY_OPERATOR_LIKE, _sMatchSearchString, bConditionWritten);
                bConditionWritten = true;
            }

            return bConditionWritten;
        }

        /// <summary>
        /// Appends one Condition. When an earlier condition exists, an Operator element with AND is
        /// written first as a sibling, and that is how the conditions are joined.
        /// </summary>
        private void WriteCondition(XmlWriter conditionWriter, string sColumnName, string sOperator, string sValue, bool bConditionWritten)
        {
            if (bConditionWritten)
            {
                conditionWriter.WriteElementString(XML_ELEMENT_OPERATOR, "AND");
            }

            conditionWriter.WriteStartElement(XML_ELEMENT_CONDITION);
            conditionWriter.WriteElementString(XML_ELEMENT_COLUMN, sColumnName);
            conditionWriter.WriteElementString(XML_ELEMENT_OPERATOR, sOperator);
            conditionWriter.WriteElementString(XML_ELEMENT_VALUE, sValue);
            conditionWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes, in order, the name filter on Account, the document number bounds on the type's
        /// number column and the date bounds on Date. The written flag is passed along so that
        /// every later condition is preceded by AND. For example, start number 100 and end number
        /// 200 on a purchase order query give PO ge 100, then AND, then PO le 200.
        /// </summary>
        private void TransactionConditionWriter(XmlWriter conditionWriter, QueryType type)
        {
            bool bConditionWritten = false;

            string sDocNumberColumn = DocNumberColumn(type);

            if (_MatchCriteria != MATCHCRITERIA_NONE)
            {
                bConditionWritten = QueryConditionWriter(conditionWriter, XML_ELEMENT_ACCOUNT);
            }

            if (_sDocumentStartNumber != string.Empty)
            {
                WriteCondition(conditionWriter, sDocNumberColumn, QUERY_OPERATOR_GREATEREQUAL, _sDocumentStartNumber, bConditionWritten);
                bConditionWritten = true;
            }
            if (_sDocumentEndNumber != string.Empty)
            {
                WriteCondition(conditionWriter, sDocNumberColumn, QUERY_OPERATOR_LESSEQUAL, _sDocumentEndNumber, bConditionWritten);
                bConditionWritten = true;
            }
            if (_sDocumentStartDate != string.Empty)
            {
                WriteCondition(conditionWriter, XML_ELEMENT_DATE, QUERY_OPERATOR_GREATEREQUAL, _sDocumentStartDate, bConditionWritten);
                bConditionWritten = true;
            }
            if (_sDocumentEndDate != string.Empty)
            {
                WriteCondition(conditionWriter, XML_ELEMENT_DATE, QUERY_OPERATOR_LESSEQUAL, _sDocumentEndDate, bConditionWritten);
                bConditionWritten = true;
            }
        }

        /// <summary>
        /// Maps a transaction query type to the column that holds its document number.
        /// </summary>
        private string DocNumberColumn(QueryType type)
        {
            switch (type)
            {
                case QueryType.PurchaseOrder:
                    return XML_ELEMENT_PO;
                case QueryType.SalesInvoice:
                case QueryType.ASN_Invs:
                    return XML_ELEMENT_SI;
                case QueryType.ASN_SOs:
                    return XML_ELEMENT_SO;
                default:
                    return string.Empty;
            }
        }
        #endregion
        #region Set Up Functions
        /// <summary>
        /// Only reads parameters. Callers reset the fields they need beforehand, because a
        /// parameter missing from the request leaves its field unchanged.
        /// </summary>
        private void SetUpRequest(XmlNode xmlRequest)
        {
            ReadRequestParams(xmlRequest);
        }

        private void InitializeLocalVariables()
        {
            InitializeConnectionVars();
            InitializeNameSearchFilterVars();
            InitializeTransactionVars();
            _ResponseStatusList = new List<XmlNode>();
        }

        /// <summary>
        /// Clears the connection settings. It is called only through InitializeLocalVariables, that
        /// is, from the constructor.
        /// </summary>
        private void InitializeConnectionVars()
        {
            _sDatabaseServer = string.Empty;
            _sCompanyCode = string.Empty;
            _sUsername = string.Empty;
            _sPassword = string.Empty;
            _sWebsiteCode = string.Empty;
            _sJurisdiction = string.Empty;
            _sDepartment = string.Empty;
        }

        /// <summary>
        /// Defaults for list requests: no name filter and the customer partner type.
        /// </summary>
        private void InitializeNameSearchFilterVars()
        {
            _MatchCriteria = MATCHCRITERIA_NONE;
            _sMatchSearchString = string.Empty;
            _sMatchRangeFromName = string.Empty;
            _sMatchRangeToName = string.Empty;
            _PartnerType = PARTNERTYPE_CUSTOMER;
        }

        /// <summary>
        /// Defaults for transaction requests: all document types, no bounds and new, empty id
        /// lists.
        /// </summary>
        private void InitializeTransactionVars()
        {
            _sDocumentType = DOCUMENTTYPE_ALL;
            _sTransactionKeys = string.Empty;
            _sExportData = string.Empty;
            _sDocumentStartDate = string.Empty;
            _sDocumentEndDate = string.Empty;
            _sDocumentStartNumber = string.Empty;
            _sDocumentEndNumber = string.Empty;
            _InvoiceTxnIds = new List<string>();
            _PurchaseOrderTxnIds = new List<string>();
            _SalesOrderTxnIds = new List<string>();
            _ASN_SOTxnIds = new List<string>();
            _ASN_InvTxnIds = new List<string>();
        }

        /// <summary>
        /// Reads each child of the first Parameters element found from the document root. Every
        /// child needs Type and Name attributes. The name has its spaces removed and is upper-cased
        /// before the switch, so Document Type matches DOCUMENTTYPE. Unknown names are ignored.
        /// Values are taken as InnerText, except for TRANSACTIONKEY and EXPORTDATA, which keep
        /// their inner XML.
        /// </summary>
        private void ReadRequestParams(XmlNode xmlRequest)
        {
            LogTrace("hello there");
            foreach (XmlNode node in xmlRequest.SelectSingleNode("//Parameters").ChildNodes)
            {
                string sParameterType = node.Attributes["Type"].Value;
                string sParameterName = node.Attributes["Name"].Value;
                string sParameterValue = string.Empty;

                sParameterName = sParameterName.Replace(" ", string.Empty).ToUpper();

                switch (sParameterName)
                {
                    case FRAMEWORK_PARAM_SQLSERVER:
                        sParameterValue = node.InnerText;
                        _sDatabaseServer = sParameterValue;
                        break;

                    case FRAMEWORK_PARAM_SQLUSER:
                        sParameterValue = node.InnerText;
                        _sDatabaseUser = sParameterValue;
                        break;

                    case FRAMEWORK_PARAM_SQLPASSWORD:
                        sParameterValue = node.InnerText;
                        _sDatabasePassword = sParameterValue;
                        break;

                    case FRAMEWORK_PARAM_COMPANYCODE:
                        sParameterValue = node.InnerText;
                        _sCompanyCode = sParameterValue;
                        break;

                    case FRAMEWORK_PARAM_EVERESTUSERNAME:
                        sParameterValue = node.InnerText;
                        _sUsername = sParameterValue;
                        break;

                    case FRAMEWORK_PARAM_EVERESTPASSWORD:
                        sParameterValue = node.InnerText;
                        _sPassword = sParameterValue;
                        break;

                    case FRAMEWORK_PARAM_WEBSITECODE:
                        sParameterValue = node.InnerText;
                        _sWebsiteCode = sParameterValue;
                        break;

                    case FRAMEWORK_PARAM_JURISDICTION:
                        sParameterValue = node.InnerText;
                        _sJurisdiction = sParameterValue;
                        break;

                    case FRAMEWORK_PARAM_DEPARTMENT:
                        sParameterValue = node.InnerText;
                        _sDepartment = sParameterValue;
                        break;

                    case FRAMEWORK_PARAM_PARTNERTYPE:
                        sParameterValue = node.InnerText;
                        // Upper-cased so the later comparisons with CUSTOMER and VENDOR ignore the
                        // letter case the request used.
                        _PartnerType = sParameterValue.ToUpper();
                        break;

                    case FRAMEWORK_PARAM_MATCHCRITERIA:
                        sParameterValue = node.InnerText;
                        // Normalized like the parameter names: Starts With becomes STARTSWITH and
                        // Range becomes RANGE.
                        _MatchCriteria = sParameterValue.Replace(" ", string.Empty).ToUpper();
                        break;

                    case FRAMEWORK_PARAM_MATCH_SEARCHSTRING:
                        sParameterValue = node.InnerText;
                        _sMatchSearchString = sParameterValue;
                        break;

                    case FRAMEWORK_PARAM_MATCH_RANGE_FROMNAME:
                        sParameterValue = node.InnerText;
                        _sMatchRangeFromName = sParameterValue;
                        break;

                    case FRAMEWORK_PARAM_MATCH_RANGE_TONAME:
                        sParameterValue = node.InnerText;
                        _sMatchRangeToName = sParameterValue;
                        break;

                    case FRAMEWORK_PARAM_DOCUMENT_TYPE:
                        sParameterValue = node.InnerText;
                        // Normalized the same way: Purchase Order becomes PURCHASEORDER, which
                        // matches DOCUMENTTYPE_PURCHASEORDER.
                        _sDocumentType = sParameterValue.Replace(" ", string.Empty).ToUpper();
                        break;

                    case FRAMEWORK_PARAM_DOCUMENT_STARTDATE:
                        sParameterValue = node.InnerText;
                        _sDocumentStartDate = sParameterValue;
                        break;

                    case FRAMEWORK_PARAM_DOCUMENT_ENDDATE:
                        sParameterValue = node.InnerText;
                        _sDocumentEndDate = sParameterValue;
                        break;

                    case FRAMEWORK_PARAM_DOCUMENT_STARTNUMBER:
                        sParameterValue = node.InnerText;
                        _sDocumentStartNumber = sParameterValue;
                        break;

                    case FRAMEWORK_PARAM_DOCUMENT_ENDNUMBER:
                        sParameterValue = node.InnerText;
                        _sDocumentEndNumber = sParameterValue;
                        break;

                    case FRAMEWORK_PARAM_TRANSACTIONKEY:
                        // InnerXml keeps the nested Value elements that ParseTransactionKeyValues
                        // reads.
                        sParameterValue = node.InnerXml;
                        _sTransactionKeys = sParameterValue;

                        if(_sTransactionKeys != string.Empty)
                        {
                            ParseTransactionKeyValues(_sTransactionKeys);
                        }
                        break;

                    case FRAMEWORK_PARAM_EXPORTDATA:
                        sParameterValue = node.InnerXml;
                        _sExportData = sParameterValue;
                        break;

                    case FRAMEWORK_CHECK_DUP_PO_NUMBER:
                        sParameterValue = node.InnerText;
                        LogTrace("val of sParameterValue: " + sParameterValue);
                        // TryParse sets the field to false when the text is not a boolean, for
                        // example yes, so such a value turns the check off.
                        bool.TryParse(sParameterValue, out _checkDuplicatePO);
                        LogTrace("val of _checkDuplicatePO: " + _checkDuplicatePO);
                        break;
                }
            }
        }

        /// <summary>
        /// Files each Value element's text by its first two characters and keeps the part after the
        /// dash. For example, 99-12345 adds 12345 to the ASN invoice list. Keys with an unknown
        /// prefix are ignored. The text needs at least two characters for the prefix read and, with
        /// a known prefix, at least three for the id read.
        /// </summary>
        private void ParseTransactionKeyValues(string sTransactionKeys)
        {
            // The lists are replaced, so only the keys from the last TRANSACTIONKEY parameter read
            // remain.
            _InvoiceTxnIds = new List<string>();
            _PurchaseOrderTxnIds = new List<string>();
            _SalesOrderTxnIds = new List<string>();
            _ASN_SOTxnIds = new List<string>();
            _ASN_InvTxnIds = new List<string>();

            XmlDocument xmlT = new XmlDocument();
            xmlT.LoadXml(sTransactionKeys);
            foreach (XmlNode node in xmlT.SelectNodes("//Value"))
            {
                string sKeyVal = node.InnerText;
                //2 char document type code and dash are always before the key id, but are not used.
                switch (sKeyVal.Substring(0, 2))
                {
                    case IMPORT_DOC_TYPE_PO:
                        _PurchaseOrderTxnIds.Add(sKeyVal.Substring(3));
                        break;
                    case IMPORT_DOC_TYPE_SO:
                        _SalesOrderTxnIds.Add(sKeyVal.Substring(3));
                        break;
                    case IMPORT_DOC_TYPE_INV:
                        _InvoiceTxnIds.Add(sKeyVal.Substring(3));
                        break;
                    case IMPORT_DOC_TYPE_ASN_SO:
                        _ASN_SOTxnIds.Add(sKeyVal.Substring(3));
                        break;
                    case IMPORT_DOC_TYPE_ASN_INV:
                        _ASN_InvTxnIds.Add(sKeyVal.Substring(3));
                        break;
                }
            }
        }
        #endregion
        #region Response Functions
        /// <summary>
        /// Records a status tied to a transaction: StatusCode 0 plus TransactionType,
        /// TransactionKey and TransactionID attributes. The element is built in a document of its
        /// own and kept in _ResponseStatusList until the next response is written.
        /// </summary>
        private void WriteStatusElement(string sSeverity, string sMessage, string sTxnType, string sTxnKey, string sTxnId)
        {
            XmlDocument doc = new XmlDocument();

            MemoryStream stream = new MemoryStream();
            XmlWriter writer = XmlWriter.Create(stream);
            writer.WriteStartElement(STATUS_NODE);
            writer.WriteAttributeString(STATUSCODE_ATTRIBUTE, "0");
            writer.WriteAttributeString(STATUSSEVERITY_ATTRIBUTE, sSeverity);
            writer.WriteAttributeString(STATUSMESSAGE_ATTRIBUTE, sMessage);
            writer.WriteAttributeString(XML_ELEMENT_TRANSACTIONTYPE, sTxnType);
            writer.WriteAttributeString(XML_ELEMENT_TRANSACTIONKEY, sTxnKey);
            writer.WriteAttributeString(XML_ELEMENT_TRANSACTIONID, sTxnId);
            writer.WriteEndElement();
            writer.Flush();
            stream.Position = 0;
            doc.Load(stream);

            _ResponseStatusList.Add(doc.DocumentElement);
        }

        /// <summary>
        /// Records a status with StatusCode 1 that carries only a severity and a message. Every
        /// error and warning in this class uses this form, and so do the plain information
        /// messages.
        /// </summary>
        private void WriteStatusElement(string sSeverity, string sMessage)
        {
            XmlDocument doc = new XmlDocument();

            MemoryStream stream = new MemoryStream();
            XmlWriter writer = XmlWriter.Create(stream);
            writer.WriteStartElement(STATUS_NODE);
            writer.WriteAttributeString(STATUSCODE_ATTRIBUTE, "1");
            writer.WriteAttributeString(STATUSSEVERITY_ATTRIBUTE, sSeverity);
            writer.WriteAttributeString(STATUSMESSAGE_ATTRIBUTE, sMessage);
            writer.WriteEndElement();
            writer.Flush();
            stream.Position = 0;
            doc.Load(stream);

            _ResponseStatusList.Add(doc.DocumentElement);
        }

        /// <summary>
        /// Builds TcBspFrameworkResponse, holding ResponseData with its Mode attribute and then
        /// ResponseStatus with the recorded statuses, in memory. It loads the result, logs it and
        /// returns its root. Writing the statuses empties the status list, so each response reports
        /// what was recorded since the previous one.
        /// </summary>
        private XmlNode WriteFrameworkResponseXml(XmlNode xmlEverestResponse, string sResponseDataMode, TransactionMode tmTransactionMode)
        {
            
            XmlDocument doc = new XmlDocument();

            MemoryStream stream = new MemoryStream();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            XmlWriter writer = XmlWriter.Create(stream, settings);
            writer.WriteStartElement(FRAMEWORK_RESPONSE_NODE);
            WriteResponseDataXml(writer, xmlEverestResponse, sResponseDataMode, tmTransactionMode);
            WriteResponseStatusXml(writer, xmlEverestResponse, tmTransactionMode);
            writer.WriteEndElement();
            writer.Flush();
            stream.Position = 0;
            doc.Load(stream);

            LogTrace(string.Format(MSG_LOG_FRAMEWORK_RESPONSE, doc.DocumentElement.OuterXml));

            return doc.DocumentElement;
        }

        private void WriteResponseDataXml(XmlWriter writer, XmlNode xmlEverestResponse, string sResponseDataMode, TransactionMode tmTransactionMode)
        {
            writer.WriteStartElement("ResponseData");
            writer.WriteAttributeString("Mode", sResponseDataMode);
            switch (tmTransactionMode)
            {
                case TransactionMode.None:
                case TransactionMode.Import:
                    // WriteRaw copies the node's markup as text, so the data block holds the
                    // result exactly as the list or import code produced it.
                    writer.WriteRaw(xmlEverestResponse.OuterXml);
                    break;
                case TransactionMode.List:
                    WriteTransactionListXml(writer, xmlEverestResponse);
                    break;
                // Export results appear only as Status elements in ResponseStatus.
                case TransactionMode.Export:
                    break;
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes the statuses in the order they were recorded, then starts a new, empty list for
        /// the next call.
        /// </summary>
        private void WriteResponseStatusXml(XmlWriter writer, XmlNode xmlEverestResponse, TransactionMode tmTransactionMode)
        {
            writer.WriteStartElement(RESPONSE_STATUS_NODE);

            foreach (XmlNode xmlNode in _ResponseStatusList)
            {
                writer.WriteRaw(xmlNode.OuterXml);
            }

            _ResponseStatusList = new List<XmlNode>();

            writer.WriteEndElement();
        }

        /// <summary>
        /// Flattens the lists into one Transactions element, grouped as purchase orders, invoices,
        /// ASN sales orders, then ASN sales invoices, whatever order GetTransactionList appended
        /// them in.
        /// </summary>
        private void WriteTransactionListXml(XmlWriter writer, XmlNode xmlEverestResponse)
        {
            writer.WriteStartElement(XML_ELEMENT_TRANSACTIONS);
            WriteTransactions(writer, xmlEverestResponse, IMPORT_DOC_TYPE_PO);
            WriteTransactions(writer, xmlEverestResponse, IMPORT_DOC_TYPE_INV);
            WriteTransactions(writer, xmlEverestResponse, IMPORT_DOC_TYPE_ASN_SO);
            WriteTransactions(writer, xmlEverestResponse, IMPORT_DOC_TYPE_ASN_INV);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes one entry, itself named Transactions, for each document element of the given
        /// type. For a PurchaseOrder with PO 1001 and Account C100, it writes TransactionType
        /// Purchase Order, TransactionKey 02-1001, TransactionID 1001, the Date and Amount, and
        /// CustomerName C100. Each element needs its id, Date, Amount and Account children, or
        /// reading their text throws.
        /// </summary>
        private void WriteTransactions(XmlWriter writer, XmlNode xmlEverestResponse, string sDocType)
        {
            string docTxnNames;
            string docTypeDisplay;
            string fieldId;
            string fieldCustomerName;
            string fieldTxnKeyDesignator;

            //PO is also the Everest DocType
            switch (sDocType)
            {
                case IMPORT_DOC_TYPE_PO:
                    docTxnNames = "PurchaseOrder";
                    docTypeDisplay = DOCUMENTTYPE_PURCHASEORDER_DISPLAY;
                    fieldId = XML_ELEMENT_PO;
                    fieldCustomerName = XML_ELEMENT_ACCOUNT;
                    fieldTxnKeyDesignator = IMPORT_DOC_TYPE_PO + "-";
                    break;
                case IMPORT_DOC_TYPE_INV:
                    docTxnNames = "SalesInvoice";
                    docTypeDisplay = DOCUMENTTYPE_INVOICE_DISPLAY;
                    fieldId = XML_ELEMENT_SI;
                    fieldCustomerName = XML_ELEMENT_ACCOUNT;
                    fieldTxnKeyDesignator = IMPORT_DOC_TYPE_INV + "-";
                    break;
                case IMPORT_DOC_TYPE_ASN_SO:
                    docTxnNames = "SalesOrderASN";
                    docTypeDisplay = "Advance Ship Notice - SO";
                    fieldId = XML_ELEMENT_SO;
                    fieldCustomerName = XML_ELEMENT_ACCOUNT;
                    fieldTxnKeyDesignator = IMPORT_DOC_TYPE_ASN_SO + "-";
                    break;
                case IMPORT_DOC_TYPE_ASN_INV:
                    docTxnNames = "SalesInvoiceASN";
                    docTypeDisplay = "Advance Ship Notice - SI";
                    fieldId = XML_ELEMENT_SI;
                    fieldCustomerName = XML_ELEMENT_ACCOUNT;
                    fieldTxnKeyDesignator = IMPORT_DOC_TYPE_ASN_INV + "-";
                    break;
                default:
                    docTxnNames = string.Empty;
                    docTypeDisplay = string.Empty;
                    fieldId = string.Empty;
                    fieldCustomerName = string.Empty;
                    fieldTxnKeyDesignator = string.Empty;
                    break;
            }

            // Everest responds with <PurchaseOrder>, <SalesInvoice>, <SalesOrderASN> or <SalesInvoiceASN>
            foreach (XmlNode node in xmlEverestResponse.SelectNodes("//"+ docTxnNames))
            {
                writer.WriteStartElement(XML_ELEMENT_TRANSACTIONS);
                writer.WriteElementString(XML_ELEMENT_TRANSACTIONTYPE, docTypeDisplay);
                // node[fieldId] returns the first direct child with that name. The key and the id
                // use the same text, which is the form ParseTransactionKeyValues reads back.
                writer.WriteElementString(XML_ELEMENT_TRANSACTIONKEY, fieldTxnKeyDesignator + node[fieldId].InnerText);
                writer.WriteElementString(XML_ELEMENT_TRANSACTIONID, node[fieldId].InnerText);
                writer.WriteElementString(XML_ELEMENT_TRANSACTIONDATE, node[XML_ELEMENT_DATE].InnerText);
                writer.WriteElementString(XML_ELEMENT_TRANSACTIONAMOUNT, node[XML_ELEMENT_AMOUNT].InnerText);
                writer.WriteElementString(XML_ELEMENT_CUSTOMERNAME, node[fieldCustomerName].InnerText);
                
                // Only ASN sales orders carry CustomerPONo, which the duplicate PO check compares.
                // When the PO child is missing, the indexer returns null and the catch writes an
                // empty value.
                if (sDocType == IMPORT_DOC_TYPE_ASN_SO)
                {
                    try
                    {
                        writer.WriteElementString(XML_ELEMENT_CUSTOMER_PO, node[XML_ELEMENT_PO].InnerText);
                    }
                    catch // Not all transactions have a PO, so write an empty string
                    {
                        writer.WriteElementString(XML_ELEMENT_CUSTOMER_PO, "");
                    }
                }
                writer.WriteEndElement();
            }
        }

        private string TrimXmlResponse(string sCompleteResponseXML)
        {
            XmlTextReader reader = new XmlTextReader(sCompleteResponseXML, XmlNodeType.Document, null);
            reader.XmlResolver = null;
            reader.Read();
            return reader.ReadInnerXml();
        }
        #endregion
        #region Check For Duplicate PO
        /// <summary>
        /// Returns true when the transaction may be created. With the check on, it reads the
        /// customer code and lists the existing transactions of transactionType on the open
        /// session. It keeps those whose CustomerName equals that code and returns false when one
        /// of them has the same CustomerPONo; poNum carries that number for the caller's message. A
        /// missing CustomerCode records an error status and also returns false. With the check off,
        /// it returns true at once.
        /// </summary>
        private bool CheckDuplicatePO(XmlNode xmlRequest, string transactionType, out string poNum)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            LogMethodStarted(methodName);
            poNum = string.Empty;
            LogTrace("value of _checkDuplicatePO: " + _checkDuplicatePO);
            if (_checkDuplicatePO)
            {
                string customerNumber;
                List<string> existingPONumbers = new List<string>();
                try
                {
                    // EVEREST_CUSTOMER is relative, so the first CustomerCode below the
                    // transaction is used. A missing one makes the InnerText read throw, which
                    // lands in the catch.
                    customerNumber = xmlRequest.SelectSingleNode(EVEREST_CUSTOMER).InnerText;
                }
                catch
                {
                    WriteStatusElement(XML_FRAMEWORK_STATUS_SEVERITY_ERROR, "Customer Number Missing from Request");
                    return false;
                }
                //previously collected transaction records, filtered for transaction's customer
                var transactions = CollectExistingTransactionData(transactionType)
                                    .Values
                                    .Where(x => x.Item1 == customerNumber);

                // CustomerName in the listing comes from the Account column, so this compares the
                // request's CustomerCode with each existing transaction's Account value.
                foreach (var transaction in transactions)
                {
                    existingPONumbers.Add(transaction.Item2);
                }
                try
                {
                    poNum = xmlRequest.SelectSingleNode(".//CustomerPONo").InnerText;
                }
                catch
                {
                }

                // List.Contains uses ordinal string equality, so the comparison is exact and
                // case-sensitive: A-1 does not match a-1.
                if (existingPONumbers.Contains(poNum))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Lists existing transactions of the given type through GetTransactionList on the current
        /// session and maps each TransactionID to its CustomerName and CustomerPONo. The path
        /// ResponseData/Transactions/Transactions matches the per-entry Transactions elements that
        /// WriteTransactions writes inside the outer one. A non-numeric or repeated id, or any
        /// other failure, is logged and replaced by one generic exception.
        /// </summary>
        private Dictionary<int, Tuple<string, string>> CollectExistingTransactionData(string transactionType)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            LogMethodStarted(methodName);
            Dictionary<int, Tuple<string, string>> transactionDict = new Dictionary<int, Tuple<string, string>>();

            ///Create a seperate request XML, and get the response XML of all currently existing transactions in Everest
            //Wrap the whole block in a try/catch, as transactions may fail during this spoof request, which will return an exception.
            try
            {
                int id;
                string customerName;
                string customerPONumber;

                XmlNode requestXmlNode = GenerateTransactionSyncRequestXml(transactionType);
                // The inner list writes a response of its own, which empties the status list. The
                // statuses of the export written so far are put back after it.
                List<XmlNode> exportStatuses = new List<XmlNode>(_ResponseStatusList);
                // Passing true keeps the export's session open. Otherwise the inner call would
                // close the session that the rest of the export still uses.
                XmlNode transactionList = GetTransactionList(requestXmlNode, true);
                _ResponseStatusList = exportStatuses;
                //comparing transactions by retreived PO numbers.
                foreach(XmlNode transactionSync in transactionList.SelectNodes("//ResponseData/Transactions/Transactions"))
                {
                    id = int.Parse(transactionSync.SelectSingleNode(XML_ELEMENT_TRANSACTIONID).InnerText);

                    customerName = transactionSync.SelectSingleNode(XML_ELEMENT_CUSTOMERNAME).InnerText;

                    customerPONumber = transactionSync.SelectSingleNode(XML_ELEMENT_CUSTOMER_PO) != null
                    ? transactionSync.SelectSingleNode(XML_ELEMENT_CUSTOMER_PO).InnerText
                    : "";

                    transactionDict.Add(id, new Tuple<string, string>(customerName, customerPONumber));
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw new Exception("Existing transaction data could not be found");
            }
            return transactionDict;
        }

        /// <summary>
        /// Builds a minimal framework request whose only parameter is DOCUMENTTYPE, set to
        /// transactionType. When ReadRequestParams reads it, the connection settings stay
        /// unchanged. After the resets in GetTransactionList, it lists every document of that type
        /// with no filters.
        /// </summary>
        private XmlNode GenerateTransactionSyncRequestXml(string transactionType)
        {
            XmlDocument xRequest = new XmlDocument();

            MemoryStream stream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8);
            writer.WriteStartElement("TcBspFrameworkRequest");
            writer.WriteStartElement("RequestSchema");
            writer.WriteEndElement();
            writer.WriteStartElement("ResponseSchema");
            writer.WriteEndElement();
            writer.WriteStartElement("RequestData");
            writer.WriteAttributeString("Mode", RESPONSE_DATA_MODE_XML);
            writer.WriteStartElement("Parameters");
            writer.WriteStartElement("Parameter");
            writer.WriteAttributeString("Type", XML_ELEMENT_TRANSACTION);
            writer.WriteAttributeString("Name", FRAMEWORK_PARAM_DOCUMENT_TYPE);
            writer.WriteString(transactionType);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.Flush();
            stream.Position = 0;
            xRequest.Load(stream);

            return xRequest;
        }
        #endregion
        #region Logging & Error Handling
        private void LogException(Exception ex)
        {
            _LogMgr.LogException(ex);
        }

        private void LogTrace(string sMessage)
        {
            _LogMgr.LogMessage(sMessage);
        }

        private void LogMethodStarted(string sMethodName)
        {
            LogTrace(sMethodName + " started");
        }

        private string MaskedRequestXml(XmlNode xmlRequest)
        {
            // Password parameter values are hidden before the request is written to the log
            XmlNode xmlCopy = xmlRequest.CloneNode(true);
            foreach (XmlNode node in xmlCopy.SelectNodes(".//Parameters/*[@Name]"))
            {
                // Names are normalized as in ReadRequestParams, so a parameter named Everest
                // Password is masked as well.
                string sName = node.Attributes["Name"].Value.Replace(" ", string.Empty).ToUpper();
                if (sName == FRAMEWORK_PARAM_EVERESTPASSWORD || sName == FRAMEWORK_PARAM_SQLPASSWORD)
                {
                    node.InnerText = "********";
                }
            }
            return xmlCopy.OuterXml;
        }

        /// <summary>
        /// Parses an exception message as XML and formats the first ErrorDetails message and code,
        /// for example Item not found, Everest Error Code: 12. A message that is not XML, or that
        /// lacks either element, returns the empty string, and the export callers treat that as an
        /// exception to rethrow.
        /// </summary>
        private string GetEverestError(string sMessage)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(sMessage);
                return string.Format(MSG_ERROR_EVEREST, xDoc.SelectSingleNode(EVEREST_ERROR_MESSAGE).InnerText, xDoc.SelectSingleNode(EVEREST_ERROR_CODE).InnerText);
            }
            catch
            {
                return string.Empty;
            }
            
        }
        #endregion
        #region Xml Helpers
        /// <summary>
        /// Removes AccountID by text replacement on the outer XML, then parses the result into a
        /// new document that callers use in place of the request node. Every element written
        /// exactly as &lt;AccountID&gt;value&lt;/AccountID&gt; with the same value is removed, and
        /// an element with other markup is not matched. A node with no AccountID throws. Because
        /// the result is a document, ConvertExXml's ConvertPurchase paths start at its root.
        /// </summary>
        private XmlNode RemoveAcctId(XmlNode xmlTxn)
        {
            // Removes the AccountID element from the ConvertPurchase XML, as it is not accepted by the Convert Tx
            string sAcctId = xmlTxn.SelectSingleNode(".//AccountID").InnerText;
            string sNoAcctId = xmlTxn.OuterXml.Replace("<AccountID>" + sAcctId + "</AccountID>", "");

            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(sNoAcctId);

            return xDoc;
        }
        #endregion
   }
}
