// Plain stand-in for the integration platform's plug-in assemblies, which are not on this
// machine: the plug-in base class that the platform loads plug-ins through, and the platform's
// logger. It holds only what src/BSPEverest.cs uses; it is not the platform.
using System;
using System.IO;
using System.Xml;

namespace Obdalia.Int.Platform.BSPPlugin
{
    /// <summary>
    /// The platform creates a plug-in and calls these methods with request XML.
    /// </summary>
    public abstract class BSPBasePlugin
    {
        public abstract XmlNode Connect(XmlNode xmlRequest);
        public abstract void Disconnect();
        public abstract XmlNode ExportTransactions(XmlNode xmlRequest);
        public abstract XmlNode GetAddressList(XmlNode xmlRequest);
        public abstract XmlNode GetItemList(XmlNode xmlRequest);
        public abstract XmlNode GetParameterValues(XmlNode xmlRequest);
        public abstract XmlNode GetPartnerList(XmlNode xmlRequest);
        public abstract XmlNode GetTransactionList(XmlNode xmlRequest);
        public abstract XmlNode ImportTransactions(XmlNode xmlRequest);
    }
}

namespace Obdalia.Int.Platform.BSPPlugin.Utilities
{
    /// <summary>
    /// Nothing of the platform's utilities is used; an empty namespace does not reach another
    /// assembly, so this type only makes the namespace exist for the plug-in's using.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Obdalia.Int.Pub.Log
{
    /// <summary>
    /// Appends each message with its time, and each exception with its stack, to one log file in
    /// the system's temp folder.
    /// </summary>
    public class LogMgr
    {
        private static readonly string _sLogFile = Path.Combine(Path.GetTempPath(), "BSPEverest.log");
        private static readonly object _Lock = new object();

        public void LogMessage(string sMessage)
        {
            Write(sMessage);
        }

        public void LogException(Exception ex)
        {
            Write(ex.ToString());
        }

        private static void Write(string sText)
        {
            lock (_Lock)
            {
                File.AppendAllText(_sLogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + sText + Environment.NewLine);
            }
        }
    }
}
