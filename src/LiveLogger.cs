/*
 * Implements a Fiddler extension that shows only plain-HTTP requests to configured hosts whose
 * path ends in a configured extension, and hides every other session from the session list. On
 * unload it saves the sessions to a zip named by date and time in a LiveLogs folder under the
 * user's Documents folder, but only if at least one request was kept. OnLoad creates that folder,
 * offers to delete older zips, and reads the host and extension lists from an XML file. Any load
 * problem empties the host list, which hides every session. OnExecAction sets the flag that each
 * of these handlers checks first.
 */
using System;
using Fiddler;
using System.Xml;
using System.IO;
using System.Windows.Forms;

namespace LiveInspector
{

    public class LiveLogger: IAutoTamper, IFiddlerExtension, IHandleExecAction
    {
        /// <summary>
        /// Counts kept requests. It is only tested on unload to decide whether to write a log.
        /// </summary>
        private int requestCount;
        /// <summary>
        /// Static semicolon-separated lists shared by all instances. OnLoad fills them from the
        /// config file.
        /// </summary>
        private static string validHostNames = "";
        /// <summary>
        /// Default extensions, restored when the config file has no ValidFileExtensions node.
        /// </summary>
        private static string validFileExtensions = ".asp;.aspx;.html;.jsp;.dll";
        private bool useExecAction;
        private string fullLogPath  = "";

        void IAutoTamper.AutoTamperRequestAfter(Session oSession)
        {
        }

        void IAutoTamper.AutoTamperRequestBefore(Session oSession)
        {

            if (useExecAction == false)
            {
                // If either list is empty, the else branch hides every session.
                if ((string.IsNullOrEmpty(validHostNames) == false) && (string.IsNullOrEmpty(validFileExtensions) == false))
                {

                    string[] lstHostNames = validHostNames.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    string[] lstFileExtensions = validFileExtensions.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    bool isValidRequest = false;

                    // Clears any earlier hide flag, so only the checks below decide visibility.
                    oSession.oFlags.Remove("ui-hide");
                    // HTTPS sessions never match, so they are always hidden.
                    if (oSession.isHTTPS == false)
                    {

                        for (int i = 0; i < lstHostNames.Length; i++)
                        {
                            if (String.Compare(oSession.hostname, lstHostNames[i], true) == 0)
                            {
                                for (int j = 0; j < lstFileExtensions.Length; j++)
                                {

                                    // Drops the query string and uppercases it, so matching is
                                    // case-insensitive. For example, "/app/Default.aspx?id=1"
                                    // becomes "/APP/DEFAULT.ASPX", which ends with ".ASPX".
                                    string [] urlParts = oSession.url.ToUpper().Split('?');

                                   

                                    if ((urlParts.Length > 0) && (urlParts[0].EndsWith(lstFileExtensions[j].ToUpper())))
                                    {
                                        isValidRequest = true;
                                        requestCount++;
                                        // Leaves only the extension loop. The host loop goes on,
                                        // so a host listed twice adds to the count twice.
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (isValidRequest == false)
                    {
                        // Setting the ui-hide flag, even to an empty value, hides the session in
                        // the Fiddler list.
                        oSession["ui-hide"] = "";
                        return;
                    }

                }
                else
                {
                    oSession["ui-hide"] = "";
                }
            }

        }

        void IAutoTamper.AutoTamperResponseAfter(Session oSession)
        {
        }

        void IAutoTamper.AutoTamperResponseBefore(Session oSession)
        {
        }

        void IAutoTamper.OnBeforeReturningError(Session oSession)
        {
        }

        void IFiddlerExtension.OnBeforeUnload()
        {
            // No zip is written when no request was kept.
            if ((useExecAction == false) && (requestCount > 0))
            {
                FiddlerApplication.UI.actSelectAll();

                String logDate = String.Format("{0:yyyyMMMdd}", DateTime.Today);
                String logTime = String.Format("{0:HHmmss}", DateTime.Now);

                // Produces names such as Log_<yyyyMMMdd>_<HHmmss>.zip. The date and time are read
                // separately, from Today and Now.
                String logFileName = fullLogPath + "\\Log_" + logDate + "_" + logTime + ".zip";

                FiddlerApplication.UI.actSaveSessionsToZip(logFileName);

            }
        }

        void IFiddlerExtension.OnLoad()
        {

            if (useExecAction == false)
            {
                string strPersonal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                fullLogPath = strPersonal + "\\Fiddler2\\LiveLogs";
                if (Directory.Exists(fullLogPath) == false)
                {
                    Directory.CreateDirectory(fullLogPath);
                }
                else
                {
                    // The prompt appears only when older zips exist. Files that fail to delete are
                    // skipped silently.
                    if (Directory.GetFiles(fullLogPath, "*.zip").Length > 0)
                    {
                        DialogResult rs = MessageBox.Show("Do you want to delete the older log files?", "Log File Delete", MessageBoxButtons.YesNo);
                        if (String.Compare(rs.ToString(), "Yes", true) == 0)
                        {
                            string[] flist = Directory.GetFiles(fullLogPath, "*.zip");

                            for (int j = 0; j < flist.Length; j++)
                            {
                                try
                                {
                                    System.IO.File.Delete(flist[j]);
                                }
                                catch (Exception)
                                {

                                }
                            }
                        }
                    }
                }

                try
                {
                    XmlDocument xDoc = new XmlDocument();
                    string strFileName = strPersonal + "\\Fiddler2\\Scripts\\Liveconfig.xml";
                    if (System.IO.File.Exists(strFileName) == false)
                    {
                        // A missing config file leaves the host list empty, so every session gets
                        // hidden.
                        validHostNames = "";
                        MessageBox.Show("Not able to find Config file at " + strFileName);
                    }
                    else
                    {
                        xDoc.Load(strFileName);

                        XmlNode xmlNod = xDoc.SelectSingleNode("/LiveConfig/ValidHostNames");

                        if (xmlNod != null)
                        {
                            validHostNames = xmlNod.InnerText;
                        }
                        else
                        {
                            validHostNames = "";
                        }

                        xmlNod = xDoc.SelectSingleNode("/LiveConfig/ValidFileExtensions");
                        if (xmlNod != null)
                        {
                            validFileExtensions = xmlNod.InnerText;
                        }
                        else
                        {
                            // Restores the default, because an earlier load may have overwritten
                            // the static field.
                            validFileExtensions = ".asp;.aspx;.html;.jsp;.dll";
                        }
                    }

                }
                catch (Exception)
                {
                    // Any load or XPath failure also empties the host list.
                    validHostNames = "";
                    MessageBox.Show("Error in Loading Live Logger Config File!!");
                }
            }

        }

        public bool OnExecAction(string sCommand)
        {
            // Treats the command as a session archive path. When the file exists, the flag turns
            // off filtering, the prompt and the save on unload.
            if (System.IO.File.Exists(sCommand)) // Path specified?
            {
                useExecAction = true;
                FiddlerApplication.UI.actLoadSessionArchive(sCommand);
                return true;
            }
            else
            {
                useExecAction = false;
                return false;
            }
        }
    }
}
