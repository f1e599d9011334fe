/*
 * Shared helpers that read settings from an XML string, parse XML, read files, download text over
 * HTTP, compare server files with local copies, and write a log. Settings lookups all parse the
 * static configXml string, so it must be assigned before getConfig, getUpdateItem, createPath,
 * addUpdateCollection or getServerFileSize are called. Each lookup reparses that string through
 * getDocRoot and searches it with an XPath that starts with _descendant. addUpdateCollection and
 * getServerFileSize take an updateitem URL and combine its last path segment with the exeDownPath
 * setting to find the local copy. Most failures show a message box. getMetaXml also logs the error
 * through LogWrite and ends the process.
 */
using System;
using System.Windows.Forms;

using System.Xml;
using System.IO;
using System.Text;

using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using System.Collections.Specialized;
using System.Security.Cryptography;

namespace solverel
{
    class clsCommon
    {
        /// <summary>
        /// Holds a parsed document together with its root element, so callers can run XPath from
        /// the root directly.
        /// </summary>
        internal class doc_root
        {
            public XmlDocument xdoc;
            public XmlElement root;
        }

        /// <summary>
        /// Nothing is cached, so every call parses the string again. Empty or malformed text makes
        /// LoadXml throw, and the callers' catch blocks handle that.
        /// </summary>
        internal doc_root getDocRoot(string xml)
        {
            doc_root dr = new doc_root();
            dr.xdoc = new XmlDocument();
            dr.xdoc.LoadXml(xml);
            dr.root = dr.xdoc.DocumentElement;
            return dr;
        }
        /// <summary>
        /// Position is reset to 0 after Flush so the reader starts at the beginning of the written
        /// UTF-8 bytes instead of at the end of the stream.
        /// </summary>
        private string xmlDocToStr(XmlDocument doc)
        {
            //xml파일을 string으로 변환한다.
            MemoryStream ms = new MemoryStream();
            XmlTextWriter tw = new XmlTextWriter(ms, Encoding.UTF8);
            tw.Formatting = Formatting.Indented; //xml 파일 정렬
            doc.WriteContentTo(tw);
            tw.Flush();
            ms.Position = 0;
            StreamReader sr = new StreamReader(ms);
            return sr.ReadToEnd();
        }

        internal string getConfig(string ConfigKey)
        {
            string rStr = string.Empty;
            try
            {
                if (configXml == null || configXml.Equals(""))return string.Empty;
                doc_root _doc_root = this.getDocRoot(configXml);
                String xPath = string.Format("{0}add[@key='{1}']", _descendant, ConfigKey);
                XmlNode node = _doc_root.root.SelectSingleNode(xPath);
                if (node != null)
                    rStr = this.getNodeAttVal(node, "value");
            }
            catch (Exception ex)
            {
                MessageBox.Show("getConfig 오류\r" + ex.ToString(), string.Format("getConfig({0})",ConfigKey));
            }
            return rStr;
        }

        /// <summary>
        /// Uses the same lookup as getConfig but matches updateitem elements by their filename
        /// attribute. addUpdateCollection and getServerFileSize use the returned value as the
        /// download URL.
        /// </summary>
        internal string getUpdateItem(string UpdateItem)
        {
            string rStr = string.Empty;
            try
            {
                if (configXml.Equals(""))return string.Empty;
                doc_root _doc_root = this.getDocRoot(configXml);
                String xPath = string.Format("{0}updateitem[@filename='{1}']", _descendant, UpdateItem);
                XmlNode node = _doc_root.root.SelectSingleNode(xPath);
                if (node != null)
                    rStr = this.getNodeAttVal(node, "value");
            }
            catch (Exception ex)
            {
                MessageBox.Show("getConfig 오류\r" + ex.ToString(), string.Format("getUpdateItem({0})", UpdateItem));
            }
            return rStr;
        }

        /// <summary>
        /// Returns the inner text of the first descendant element with this name, or empty if there
        /// is none. Any failure, such as metaXml that cannot be parsed, is treated as fatal: the
        /// message is shown, written to the log, and the process exits with code 0.
        /// </summary>
        internal string getMetaXml(string elementName,string metaXml)
        {
            string rStr = string.Empty;
            try
            {
                doc_root _doc_root = this.getDocRoot(metaXml);
                string xPath = _descendant + elementName;
                XmlNode node = _doc_root.root.SelectSingleNode(xPath);
                if (node != null)
                    rStr = node.InnerText;
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("관리자에게 문의바랍니다.\r\n\r\nelementName='{0}'\r\n\r\nmetaXml='{1}'\r\n\r\n{2}", elementName, metaXml, ex.ToString());
                MessageBox.Show(errMsg, "MetaXml 오류");
                LogWrite(errMsg);
                Environment.Exit(0);
            }
            return rStr;
        }

        /// <summary>
        /// Returns empty instead of null when the node or the attribute is missing.
        /// </summary>
        internal string getNodeAttVal(XmlNode node, string attr)
        {
            if (node == null) return string.Empty;
            string rStr = string.Empty;            
            if (node.Attributes[attr] != null)
            {
                rStr = node.Attributes[attr].Value;
            }            
            return rStr;
        }
        
        /// <summary>
        /// Reads the whole file with Encoding.Default and returns empty when the file does not
        /// exist. readFile below does the same with an encoding the caller chooses.
        /// </summary>
        public string getXmlFromFile(string filename)
        {
            if (File.Exists(filename))
            {
                StreamReader sr = new StreamReader(filename, System.Text.Encoding.Default);
                string data = sr.ReadToEnd();
                sr.Close();
                return data;
            }
            else
                return "";
        }

        public string readFile(string filename,Encoding encoding)
        {
            if (File.Exists(filename))
            {
                StreamReader sr = new StreamReader(filename, encoding);
                string data = sr.ReadToEnd();
                sr.Close();
                return data;
            }
            else
                return "";
        }

        /// <summary>
        /// Decodes the response as euc-kr. On failure it shows the error and returns an empty
        /// string, so callers receive "" rather than an exception.
        /// </summary>
        internal string fileDownLoadToString(string ServerUri)
        {
            string rtnHtml = string.Empty;
            try
            {
                WebClient cli = new WebClient();
                cli.Encoding = Encoding.GetEncoding("euc-kr");
                System.Net.ServicePointManager.Expect100Continue = true;
                // ServicePointManager settings apply to the whole process, so these protocol flags
                // also affect every later request, including those made in addUpdateCollection and
                // getServerFileSize.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                rtnHtml = cli.DownloadString(ServerUri);
            }
            catch (Exception ex)
            {
                MessageBox.Show("168-다운로드가 실패하였습니다.\r관리자에게 문의 하세요!\r" + ServerUri + "\r" 
                    +ex.ToString(), ServerUri);

            }
            return rtnHtml.Trim();
        }

        /// <summary>
        /// The argument is a settings key, not a path: the directory named by that key's value is
        /// created if it does not exist. A missing key gives an empty path, CreateDirectory throws
        /// on it, and the method returns false.
        /// </summary>
        internal bool createPath(string path)
        {
            bool rst = false;
            try
            {
                string cpath = this.getConfig(path);
                if (!Directory.Exists(cpath))
                    Directory.CreateDirectory(cpath);
                rst = true;
            }
            catch { }
            return rst;
        }

        internal bool addUpdateCollection(NameValueCollection updateCollection, string updateItem)
        {
            bool result = false;
            try
            {
                string fUrl = this.getUpdateItem(updateItem);
                string[] furl = fUrl.Split('/');
                Array.Reverse(furl);

                Uri u = new Uri(fUrl);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(u);
                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                DateTime sLastModified = resp.LastModified;
                resp.Close();
                string exeDownPath = this.getConfig("exeDownPath");
                string exeDownFile = exeDownPath + "\\" + furl[0];
                // A missing local copy always counts as needing an update, whatever the server
                // time is.
                if (!File.Exists(exeDownFile))
                {
                    updateCollection.Add(updateItem, sLastModified.ToString());
                    return true;
                }
                //자신의 파일 시간.
                FileInfo fi = new FileInfo(exeDownFile);
                DateTime fLastModified = fi.LastWriteTime;
                // Compare must return exactly 0, so any difference in ticks counts, whether the
                // server file is older or newer.
                if (DateTime.Compare(sLastModified, fLastModified) != 0)
                {
                    // An item that is already in the collection is not added twice on this path.
                    if (updateCollection.Get(updateItem) == null)
                    {
                        updateCollection.Add(updateItem, sLastModified.ToString());
                        result = true;
                    }
                }
            }
            catch
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Returns the server's ContentLength for the update item, or 0 if anything throws. When
        /// the SITE setting equals "CGBEST", it returns the fixed value 100 and sends no request.
        /// </summary>
        internal long getServerFileSize(string updateItem)
        {
            long fsize = 0;
            try
            {
                string site = this.getConfig("SITE");
                if (site == "CGBEST") return 100;

                string fUrl = this.getUpdateItem(updateItem);
                string[] furl = fUrl.Split('/');
                Array.Reverse(furl);
                string exeDownPath = this.getConfig("exeDownPath");
                string exeDownFile = exeDownPath + "\\" + furl[0];
                Uri u = new Uri(fUrl);
                WebRequest request = WebRequest.Create(u);
                WebResponse response = request.GetResponse();
                fsize = response.ContentLength;
                response.Close();

            }
            catch (Exception)
            {
            }
            return fsize;
        }

        /// <summary>
        /// Returns false only when the dialog result is Cancel; OK returns true.
        /// </summary>
        internal bool oMsg(string msg,string msgTitle)
        {
            if (MessageBox.Show(msg, msgTitle, MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk).Equals(DialogResult.Cancel))
            {
                return false;
            }
            else
                return true;
        }
        /// <summary>
        /// True when any descendant element with this name exists. Unlike getMetaXml, a parse error
        /// here shows a message and returns false without exiting.
        /// </summary>
        internal bool isPan(string elementName,string metaXml)
        {
            try
            {
                doc_root _doc_root = this.getDocRoot(metaXml);
                string xPath = _descendant + elementName;
                XmlNode node = _doc_root.root.SelectSingleNode(xPath);
                if (node != null)
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "isPan");
                return false;
            }
        }
        /// <summary>
        /// Prefix that makes every XPath in this class search all descendants of the root, not only
        /// its children.
        /// </summary>
        internal static readonly string _descendant = "descendant::";
        /// <summary>
        /// Setting text used by all lookups. While it is empty, getConfig returns empty at once.
        /// </summary>
        internal static string configXml = string.Empty;
        /// <summary>
        /// Target file for LogWrite. While it is empty, the FileStream constructor throws and the
        /// message is silently dropped.
        /// </summary>
        internal static string _logFile = string.Empty;
        /// <summary>
        /// The time fields are not zero-padded, so 09:05:03 is written as [9:5:3]. Each entry is
        /// followed by a separator line. Any I/O error is swallowed.
        /// </summary>
        public static void LogWrite(string msg)
        {
            try
            {
                FileStream fs = new FileStream(_logFile, FileMode.Append, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fs, Encoding.UTF8);
                sw.WriteLine("[" + DateTime.Now.Hour.ToString() + ":" + DateTime.Now.Minute.ToString() + ":" + DateTime.Now.Second.ToString() + "] " + msg);
                sw.WriteLine("===========================================================");
                sw.Close();
                fs.Close();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Every IPv4 address overwrites rip, so the last one in the host's address list wins. It
        /// returns empty when there is none or the lookup fails.
        /// </summary>
        public static string getMyIp()
        {
            string rip = string.Empty;
            try
            {
                System.Net.IPHostEntry e = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                foreach (System.Net.IPAddress ip in e.AddressList)
                {                    
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {                        
                        rip = ip.ToString();
                    }
                }
            }
            catch 
            {            }
            return rip;
        }
    }
}
