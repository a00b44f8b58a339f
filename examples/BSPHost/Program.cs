// Plays the integration platform's part, and no more: it creates one BSPEverest for the whole run
// and, for each argument Method=request.xml, calls that public method with the file's document
// element and prints the response. "Disconnect" alone calls Disconnect.
using System;
using System.Reflection;
using System.Xml;
using Obdalia.Int.Platform.BSPEverest;
using Obdalia.Int.Platform.BSPPlugin;

BSPBasePlugin plugin = new BSPEverest();
try
{
    foreach (string sArg in args)
    {
        Console.WriteLine("== " + sArg);
        if (sArg == "Disconnect")
        {
            plugin.Disconnect();
            continue;
        }
        string[] parts = sArg.Split('=', 2);
        MethodInfo method = typeof(BSPBasePlugin).GetMethod(parts[0], new[] { typeof(XmlNode) });
        if (method == null || parts.Length < 2)
        {
            throw new ArgumentException("Expected Method=request.xml or Disconnect, got: " + sArg);
        }
        XmlDocument xmlRequest = new XmlDocument();
        xmlRequest.Load(parts[1]);
        XmlNode xmlResponse = (XmlNode)method.Invoke(plugin, new object[] { xmlRequest.DocumentElement });
        Console.WriteLine(xmlResponse == null ? "(no response)" : xmlResponse.OuterXml);
    }
}
catch (Exception ex)
{
    Console.WriteLine((ex is TargetInvocationException ? ex.InnerException : ex).Message);
    return 1;
}
return 0;
