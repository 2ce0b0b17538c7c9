using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace csv2xml
{
    /// <summary>
    /// Asks the update server for the newest published version, a plain-text "major.minor" at the
    /// address of the appSettings entry "updateUrl", and tells of it when it is newer than this one.
    /// </summary>
    public class Updater
    {
        /// <summary>
        /// Runs off the UI thread; the request is bounded by timeout milliseconds. With showAll the
        /// user also hears that the version is current or that the server can't be reached.
        /// </summary>
        public Task CheckUpdate(int timeout, bool showAll)
        {
            return Task.Run(() =>
            {
                try
                {
                    var request = WebRequest.Create(ConfigurationManager.AppSettings["updateUrl"]);
                    request.Timeout = timeout;
                    string newVersion;
                    using (var response = request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        newVersion = reader.ReadToEnd().Trim();
                    }
                    if (new Version(newVersion) > new Version(MainForm.appCurVer))
                    {
                        MessageBox.Show("Доступна новая версия " + newVersion, MainForm.messageBoxTitle);
                    }
                    else if (showAll)
                    {
                        MessageBox.Show("У вас последняя версия " + MainForm.appCurVer, MainForm.messageBoxTitle);
                    }
                }
                catch (Exception)
                {
                    if (showAll)
                    {
                        MessageBox.Show("Не удалось проверить обновления", MainForm.messageBoxTitle);
                    }
                }
            });
        }
    }
}
