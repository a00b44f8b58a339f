using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace BSPEverest.Tests
{
    /// <summary>
    /// Each test gets its own copy of DEMO.xml in a fresh temporary folder and its own plug-in.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "bspeverest-" + Guid.NewGuid().ToString("N"));
        protected readonly Obdalia.Int.Platform.BSPEverest.BSPEverest Plugin = new Obdalia.Int.Platform.BSPEverest.BSPEverest();

        protected PluginTest()
        {
            Directory.CreateDirectory(Folder);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "DEMO.xml"), Path.Combine(Folder, "DEMO.xml"));
        }

        public void Dispose()
        {
            Plugin.Disconnect();
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// A platform request holding the parameters, each a (name, inner XML) pair.
        /// </summary>
        protected static XmlElement Request(params (string sName, string sValue)[] parameters)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<TcBspFrameworkRequest><RequestData Mode=\"Xml\"><Parameters>"
                + string.Concat(parameters.Select(p => $"<Parameter Type=\"Test\" Name=\"{p.sName}\">{p.sValue}</Parameter>"))
                + "</Parameters></RequestData></TcBspFrameworkRequest>");
            return doc.DocumentElement;
        }

        /// <summary>
        /// Replaces text in this test's copy of DEMO.xml, before it is first loaded.
        /// </summary>
        protected void EditCompany(string sOld, string sNew)
        {
            string sCompany = Path.Combine(Folder, "DEMO.xml");
            File.WriteAllText(sCompany, File.ReadAllText(sCompany).Replace(sOld, sNew));
        }

        protected XmlNode Connect(string sPassword = "demo")
        {
            return Plugin.Connect(Request(("SQLDATABASECONNECTION.SERVERNAME", Folder), ("Company Code", "DEMO"), ("EVERESTUSERNAME", "admin"), ("Everest Password", sPassword)));
        }

        /// <summary>
        /// Imports the documents of the keys and answers the ResponseData element.
        /// </summary>
        protected XmlNode Import(params string[] keys)
        {
            return Plugin.ImportTransactions(Request(("TRANSACTIONKEY", "<Keys>" + string.Concat(keys.Select(k => $"<Value>{k}</Value>")) + "</Keys>")))["ResponseData"];
        }

        protected static string[] Texts(XmlNode xmlResponse, string sXPath)
        {
            return xmlResponse.SelectNodes(sXPath).Cast<XmlNode>().Select(x => x.InnerText).ToArray();
        }
    }
}
