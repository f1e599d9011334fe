/*
 * Loads a settings XML file named by the first argument into the shared clsCommon.configXml, then
 * prints settings, lists every updateitem with its URL, server size and whether it was listed for
 * update, asks through oMsg when any were listed, prints values from a downloaded meta XML and
 * logs the count. configXml has to be set before getConfig, getDocRoot and the update calls, since
 * they read it, and _logFile before LogWrite.
 */
using System;
using System.Collections.Specialized;
using System.Xml;

namespace solverel
{
    // A short caller of clsCommon, as the rest of the program would be: example.exe SETTINGS.xml
    class Program
    {
        static void Main(string[] args)
        {
            clsCommon common = new clsCommon();
            if (args.Length > 0)
                clsCommon.configXml = common.getXmlFromFile(args[0]);
            // A missing or unreadable settings file comes back from getXmlFromFile as an empty
            // string, so the program stops here before any setting is looked up.
            if (clsCommon.configXml.Equals(""))
            {
                Console.WriteLine("usage: example.exe SETTINGS.xml (the settings file is missing or empty)");
                return;
            }
            clsCommon._logFile = common.getConfig("logFile");
            Console.WriteLine("SITE: " + common.getConfig("SITE"));
            Console.WriteLine("my ip: " + clsCommon.getMyIp());
            Console.WriteLine("createPath(exeDownPath): " + common.createPath("exeDownPath"));

            NameValueCollection updateCollection = new NameValueCollection();
            clsCommon.doc_root _doc_root = common.getDocRoot(clsCommon.configXml);
            // _descendant is put in front of the element name to select the updateitem nodes under
            // the root; each node's filename attribute keys the lookups below.
            foreach (XmlNode node in _doc_root.root.SelectNodes(clsCommon._descendant + "updateitem"))
            {
                string filename = common.getNodeAttVal(node, "filename");
                // addUpdateCollection both reports and adds: the file goes into updateCollection
                // only when the local copy is missing or older, so the Count below counts just
                // those files.
                Console.WriteLine(string.Format("{0}: {1}, {2} bytes, listed for update: {3}", filename,
                    common.getUpdateItem(filename), common.getServerFileSize(filename), common.addUpdateCollection(updateCollection, filename)));
            }
            if (updateCollection.Count > 0)
                Console.WriteLine("update: " + common.oMsg(string.Format("{0} file(s) have a newer copy. Update?", updateCollection.Count), "solverel"));

            // An empty download skips the meta lookups.
            string metaXml = common.fileDownLoadToString(common.getConfig("metaUrl"));
            if (!metaXml.Equals(""))
            {
                Console.WriteLine("version: " + common.getMetaXml("version", metaXml));
                Console.WriteLine("notice: " + common.isPan("notice", metaXml));
            }
            clsCommon.LogWrite(string.Format("{0} item(s) listed for update", updateCollection.Count));
        }
    }
}
