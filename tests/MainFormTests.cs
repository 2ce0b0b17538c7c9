/*
 * Starts the real program once for the class and checks, through its window, the XML it writes
 * from CSV and Excel files and what its update check reports. The static constructor opens a local
 * HttpListener on the host of updateUrl, queues one answer, then calls the assembly's entry point
 * on a background STA thread and waits for the main form, which every test then shares. Tests set
 * private controls and click through Invoke on the UI thread, and poll the open forms from the
 * test thread to read and close each message box the program shows.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace csv2xml.Tests
{
    /// <summary>
    /// Drives the window that Program.Main opens, on its own STA thread, as a user would: one
    /// class, so that no two tests show message boxes at once.
    /// </summary>
    public class MainFormTests
    {
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        private static readonly MainForm form;
        private static readonly HttpListener updateServer = new HttpListener();
        /// <summary>
        /// Caption and message of the box shown by the update check at start, or null if none
        /// appeared in time.
        /// </summary>
        private static readonly string[] startMessage;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty GUID-named
        /// temp folder; the tests expect the XML written there, beside the input file.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        /// <summary>
        /// Starts the program while the update server publishes a newer version, and keeps what
        /// its check at start shows.
        /// </summary>
        static MainFormTests()
        {
            // HttpListener prefixes must end in a slash; keeping only scheme, host and port lets
            // the listener take the request whatever path updateUrl names.
            updateServer.Prefixes.Add(new Uri(ConfigurationManager.AppSettings["updateUrl"]).GetLeftPart(UriPartial.Authority) + "/");
            updateServer.Start();
            // Queued before the program starts, so its first check gets a version above the
            // current one.
            Publish("1.1");
            // Background, so the test process can end while Application.Run still blocks this
            // thread.
            var thread = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null)) { IsBackground = true };
            // STAThread on Main only affects a process's first thread, so a thread invoking Main
            // by reflection must set the apartment itself.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Polls every 50 ms until the window is shown; Forms() guards against OpenForms
            // changing on the UI thread meanwhile.
            while ((form = Forms().OfType<MainForm>().FirstOrDefault(f => f.Visible)) == null)
            {
                Thread.Sleep(50);
            }
            startMessage = CloseMessageBox();
        }

        /// <summary>
        /// Answers the next request to the update server with the version. The continuation reads
        /// no static field, so it runs while the static constructor still waits for the program.
        /// </summary>
        private static Task Publish(string version) => updateServer.GetContextAsync().ContinueWith(context =>
        {
            // Disposing the writer closes the response stream, which completes the response; until
            // then the client's GetResponse keeps waiting.
            using (var writer = new StreamWriter(context.Result.Response.OutputStream))
            {
                writer.Write(version);
            }
        });

        private static Form[] Forms()
        {
            try
            {
                return Application.OpenForms.Cast<Form>().ToArray();
            }
            catch (InvalidOperationException)
            {
                // Enumerating OpenForms throws if the UI thread adds or removes a form meanwhile;
                // an empty result just makes polling callers look again.
                return new Form[0];
            }
        }

        /// <summary>Waits for a message box, closes it and returns its caption and message, or null.</summary>
        private static string[] CloseMessageBox(int timeout = 15000)
        {
            // With the default 15000 ms this checks up to 300 times, 50 ms apart.
            for (var waited = 0; waited < timeout; waited += 50)
            {
                // The box is matched by type name, as there is no public type to test against.
                var box = Forms().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
                if (box != null)
                {
                    // Close must run on the thread that created the box; boxes from Convert and
                    // from Updater sit on different threads, and Invoke reaches the right one.
                    box.Invoke(new Action(box.Close));
                    return new[] { box.Text, (string)box.GetType().GetField("msgbox_text", Hidden).GetValue(box) };
                }
                Thread.Sleep(50);
            }
            return null;
        }

        /// <summary>
        /// A wrong field name makes GetField return null and this throw.
        /// </summary>
        private static T Control<T>(string name) => (T)typeof(MainForm).GetField(name, Hidden).GetValue(form);

        private string Copy(string name)
        {
            var path = Path.Combine(dir, name);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name), path);
            return path;
        }

        private XElement[] Offers(string file) => XDocument.Load(Path.Combine(dir, file)).Descendants("offer").ToArray();

        /// <summary>Fills the path box, checks the radio button and clicks "Создать xml"; returns the message shown.</summary>
        private static string Convert(string path, string radioButton)
        {
            var button = Control<Button>("csv2xmlBtn");
            // Invoke waits, so both values are set on the UI thread before the click.
            form.Invoke(new Action(() =>
            {
                Control<TextBox>("csvFilePath").Text = path;
                Control<RadioButton>(radioButton).Checked = true;
            }));
            // BeginInvoke, because the click shows a modal box that holds the UI thread until this
            // thread closes it; Invoke would never return.
            form.BeginInvoke(new Action(button.PerformClick));
            var message = CloseMessageBox();
            // The button may stay disabled briefly after the box closes; waiting up to 5 s and
            // asserting it is enabled leaves the form ready for the next test.
            for (var waited = 0; !button.Enabled && waited < 5000; waited += 50)
            {
                Thread.Sleep(50);
            }
            Assert.True(button.Enabled);
            // If no box appeared within 15 s, message is null and this throws.
            Assert.Equal(MainForm.messageBoxTitle, message[0]);
            return message[1];
        }

        private static void Drop(string file)
        {
            var drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { file }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
            // Calls the protected OnDragDrop on the UI thread, as a real drop would, without the
            // system's drag loop.
            form.Invoke(new Action(() => typeof(MainForm).GetMethod("OnDragDrop", Hidden).Invoke(form, new object[] { drop })));
        }

        [Fact]
        public void CsvToSalesTerms()
        {
            Assert.Equal("Файл sales_terms.xml создан", Convert(Copy("products.csv"), "SalesTermsFileRadioButton"));
            var offers = Offers(MainForm.salesTermsFileName);
            Assert.Equal(2, offers.Length);
            Assert.Equal("101", (string)offers[0].Attribute("id"));
            // The url joins searchURL and the barcode.
            Assert.Equal(MainForm.searchURL + "4601234567890", (string)offers[0].Element("url"));
            Assert.Equal("1250,00", (string)offers[0].Element("price"));
            Assert.Equal("true", (string)offers[0].Element("store"));
            Assert.Equal("5", (string)offers[0].Element("count"));
        }

        [Fact]
        public void CsvToCatalog()
        {
            Assert.Equal("Файл catalog.xml создан", Convert(Copy("products.csv"), "CatalogFileRadioButton"));
            var shop = XDocument.Load(Path.Combine(dir, MainForm.catalogFileName)).Root.Element("shop");
            Assert.Equal("Канцтовары", (string)shop.Element("categories").Element("category"));
            var offer = shop.Descendants("offer").First();
            Assert.Equal("Ручка синяя 4601234567890", (string)offer.Element("name"));
            Assert.Equal("https://shop.example/img/101.jpg", (string)offer.Element("picture"));
            // The description must be a CDATA section, not plain text.
            Assert.Equal("Шариковая ручка", Assert.IsType<XCData>(offer.Element("description").FirstNode).Value);
            Assert.Equal("4601234567890", (string)offer.Element("barcode"));
        }

        [Fact]
        public void CsvMistakesWriteNothing()
        {
            Assert.Equal("Выбирите csv-файл", Convert(Path.Combine(dir, "none.csv"), "SalesTermsFileRadioButton"));
            var noPrice = Path.Combine(dir, "no_price.csv");
            // The header lacks Price; both failures must leave the folder with no XML file.
            File.WriteAllText(noPrice, "Product_id;Name;Enabled;Quantity;Category1;Image;Description\n1;Ручка;true;5;Канцтовары;;\n");
            Assert.Equal(MainForm.headerValidationMessege, Convert(noPrice, "SalesTermsFileRadioButton"));
            Assert.Empty(Directory.GetFiles(dir, "*.xml"));
        }

        [Fact]
        public void DropTakesOnlyTableFiles()
        {
            var csv = Copy("products.csv");
            var txt = Path.Combine(dir, "notes.txt");
            File.WriteAllText(txt, "");
            Drop(csv);
            Assert.Equal(csv, Control<TextBox>("csvFilePath").Text);
            // A .txt drop must leave the path box unchanged.
            Drop(txt);
            Assert.Equal(csv, Control<TextBox>("csvFilePath").Text);
        }

        [Fact]
        public void XlsxToSalesTerms()
        {
            Assert.Equal("Файл sales_terms.xml создан", Convert(Copy("products.xlsx"), "SalesTermsFileRadioButton"));
            var offers = Offers(MainForm.salesTermsFileName);
            Assert.Equal(new[] { "101", "102", "103" }, offers.Select(o => (string)o.Attribute("id")));
            // The third row's empty price cell gives an empty element, and its url is searchURL
            // with nothing appended.
            Assert.Equal(new[] { "1250,00", "45,50", "" }, offers.Select(o => (string)o.Element("price")));
            Assert.Equal(MainForm.searchURL, (string)offers[2].Element("url"));
        }

        [Fact]
        public void XlsToCatalog()
        {
            Assert.Equal("Файл catalog.xml создан", Convert(Copy("products.xls"), "CatalogFileRadioButton"));
            var offer = Offers(MainForm.catalogFileName)[1];
            Assert.Equal("Тетрадь 4609876543210", (string)offer.Element("description"));
            Assert.Equal("", (string)offer.Element("picture"));
        }

        [Fact]
        public void ExcelKeepsExistingXml()
        {
            var xlsx = Copy("products.xlsx");
            var catalog = Path.Combine(dir, MainForm.catalogFileName);
            // With catalog.xml present, the Excel conversion names it in the message and leaves it
            // unchanged.
            File.WriteAllText(catalog, "old");
            Assert.Equal(string.Format(MainForm.xmlFileExistingMessege, MainForm.catalogFileName), Convert(xlsx, "CatalogFileRadioButton"));
            Assert.Equal("old", File.ReadAllText(catalog));
        }

        [Fact]
        public void UpdateCheckTellsOnlyOfNewerVersion()
        {
            Assert.Equal(new[] { MainForm.messageBoxTitle, "Доступна новая версия 1.1" }, startMessage);
            // The server now answers with the current version; with showAll false no box may
            // appear within 1 s once the check and the answer finish.
            var served = Publish(MainForm.appCurVer);
            Assert.True(new Updater().CheckUpdate(5000, false).Wait(10000) && served.Wait(5000));
            Assert.Null(CloseMessageBox(1000));
        }
    }
}
