/*
 * Lets the user choose a .csv, .xls or .xlsx file, by dialog, typing or drag-and-drop, and turns
 * its rows into one of two YML-style XML files, sales_terms.xml or catalog.xml, saved in the same
 * folder. Csv2Xml picks the reader by extension: CsvRead maps rows to CSVFields and ExcelRead maps
 * them to ExcelFields. Each reader disables the convert button, loads every record inside
 * Task.Run, and lets the two radio buttons choose a builder. The builders share the shop constants
 * and the helpers GetBarCodeFromName, ClenPrice and ToRfc3339String. Only the Excel path checks
 * whether the output file already exists before writing.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Windows.Forms;
using CsvHelper;
using System.IO;
using System.Globalization;
using System.Text;
using GetCSV;
using GetExcel;
using ExcelMapper;
using System.Linq;
using System.Threading.Tasks;
using CsvHelper.Configuration;
using System.Text.RegularExpressions;
using System.Reflection;

namespace csv2xml
{
    public partial class MainForm : Form
    {
        #region Const
        public static string appCurVer = Assembly.GetExecutingAssembly().GetName().Version.ToString(2);
        public const string csvExt = "csv";
        public const string catalogFileName = "catalog.xml";
        public const string salesTermsFileName = "sales_terms.xml";
        /// <summary>
        /// For the default domain this is the executable's file name; the constructor strips its
        /// extension for the title.
        /// </summary>
        public static string appName = AppDomain.CurrentDomain.FriendlyName;
        public const string messageBoxTitle = "csv2xml";
        public const string errorMessage = "Ошибка формирования xml-файла, проверте входные данные!";
        public const string headerValidationMessege = "Ошибка проверки заголовка файла, \nвозможно отсутствует один из полей заголовка, \nпроверте файл!";
        /// <summary>
        /// ExcelRead fills {0} with the output file name that already exists in the source folder.
        /// </summary>
        public const string xmlFileExistingMessege = "{0} файлы уже существуют! \nудалите его или перейдите в другой каталог";
        public const string shopName = "Демо-магазин";
        public const string shopCompany = "Демо-компания";
        public const string shopURL = "https://shop.example/";
        public const string searchURL = "https://shop.example/search?keyword=";
        public const string shopeEmail = "info@shop.example";
        public const string agency = "Канцтовары для дома и офиса";
        public const string offerCommentLifeDays = "Использовать аккуратно";
        public const string offerCommentWarranty = "Гарантия не распространяется на механические повреждения";
        public const string platform = "custom";
        public const string version = "1.0";
        public const string vendor = "Канцтовары";
        public const string vendorCode = "1";
        /// <summary>
        /// Also used as the text of enable_auto_discounts, delivery and pickup in every sales-terms
        /// offer, so changing it changes all four elements.
        /// </summary>
        public const string manufacturerWarranty = "true";
        public const string countryOrigin = "Россия";
        public const string weight = "0.5";
        public const string dimensions = "20.1/20.5/22.5";
        /// <summary>
        /// ISO 8601 duration meaning two years; warrantyDays uses the same format.
        /// </summary>
        public const string serviceLifeDays = "P2Y";
        public const string warrantyDays = "P2Y";
        public const string currencyId = "RUR";
        #endregion
        /// <summary>
        /// Runs after InitializeComponent so it replaces the designer title "csv2xml", giving for
        /// example "csv2xml ver. 1.4".
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            this.Text = Path.GetFileNameWithoutExtension(appName) + " ver. " + appCurVer;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            var updateCheck = new Updater();

            updateCheck.CheckUpdate(5000, false);
        }
        private void SelectCsvFileBtn_Click(object sender, EventArgs e)
        {
            // The filter offers only *.csv, so Excel files reach the text box only by
            // drag-and-drop or typing. RestoreDirectory puts the process current directory back
            // after the dialog closes.
            using (var openFileDialog = new OpenFileDialog { InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Title = "Выберите csv файл", CheckFileExists = true, CheckPathExists = true, RestoreDirectory = true, Filter = "csv files (*.csv)|*.csv" })
            {
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    csvFilePath.Text = openFileDialog.FileName;
                }
            }
        }
        private void Csv2xmlBtn_Click(object sender, EventArgs e)
        {
            Csv2Xml();
        }
        /// <summary>
        /// The "zzz" specifier writes the local UTC offset with a colon, so 14:05:09 at UTC+3 gives
        /// "...T14:05:09+03:00". InvariantInfo keeps ':' and '-' fixed whatever the user's culture
        /// is.
        /// </summary>
        public string ToRfc3339String(DateTime dateTime) => dateTime.ToString("yyyy-MM-dd'T'HH:mm:sszzz", DateTimeFormatInfo.InvariantInfo);
        /// <summary>
        /// As async void, it returns to Csv2Xml at the first await, and exceptions are caught only
        /// inside this method. The using blocks wrap the await, so the file stays open until the
        /// background work has finished. Output files are not checked for existence here, and
        /// XElement.Save overwrites them.
        /// </summary>
        private async void CsvRead()
        {
            try
            {
                csv2xmlBtn.Enabled = false;

                if (File.Exists(csvFilePath.Text))
                {
                    // Fields are split on ';'; headers are matched to CSVFields members by
                    // CsvHelper's mapping rules.
                    var CsvConfig = new CsvConfiguration(CultureInfo.InvariantCulture)
                    {
                        Encoding = System.Text.Encoding.UTF8,
                        Delimiter = ";"
                     
                    };

                    // FileShare.Read lets other programs open the file for reading while it is
                    // being converted.
                    using (var fs = File.Open(csvFilePath.Text, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var reader = new StreamReader(fs, Encoding.UTF8))
                    using (var csv = new CsvReader(reader,CsvConfig))
                    {
                        
                        await Task.Run(() =>
                        {
                            // GetRecords is lazy; ToArray reads the whole file here, on the worker
                            // thread. A header that does not fit CSVFields throws
                            // HeaderValidationException at this point, and await rethrows it to
                            // the catch below.
                            var records = csv.GetRecords<CSVFields>().ToArray();
                            // The output folder is the input file's folder, so for
                            // C:\data\list.csv the XML is written to C:\data.
                            var path = Path.GetDirectoryName(csvFilePath.Text);
                            if (SalesTermsFileRadioButton.Checked)
                            {
                                 SalesTermsFile(records, path);
                            }
                            else if (CatalogFileRadioButton.Checked)
                            {
                                CatalogFile(records, path);
                            }
                            else
                            {
                                MessageBox.Show("Выберите тип файла xml!", messageBoxTitle);
                            }
                        });

                    }

                    csv2xmlBtn.Enabled = true;
                }
                else
                {
                    // Also shown for an empty or mistyped path, because File.Exists returns false
                    // for both.
                    MessageBox.Show("Выбирите csv-файл", messageBoxTitle);
                }
            }
            catch (HeaderValidationException)
            {

                 MessageBox.Show(headerValidationMessege, messageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            catch (Exception)
            {
                MessageBox.Show(errorMessage, messageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            finally
            {
                // Runs on every exit path, so a failed conversion still leaves the button usable.
                csv2xmlBtn.Enabled = true;
            }
           
        }
        /// <summary>
        /// Follows the same steps as CsvRead, with two differences: it first refuses to replace an
        /// existing output file, and it has no separate header-error message.
        /// </summary>
        private async void ExcelRead()
        {
            try
            {


                csv2xmlBtn.Enabled = false;
                if (File.Exists(csvFilePath.Text))
                {
                    using (FileStream stream = File.OpenRead(csvFilePath.Text))

                    using (var importer = new ExcelImporter(stream))
                    {
                        await Task.Run(() =>
                        {
                            var path = Path.GetDirectoryName(csvFilePath.Text);
                            // Rows of the sheet returned by ReadSheet are mapped to ExcelFields
                            // and fully loaded before any XML is built.
                            var records = importer.ReadSheet().ReadRows<ExcelFields>().ToArray();
                            if (SalesTermsFileRadioButton.Checked)
                            {
                                // True here means the target file is absent, so writing may go
                                // ahead.
                                if (CheckXMLFileForExist(salesTermsFileName))
                                {
                                    SalesTermsFileFromExcel(records, path);
                                }
                                else
                                {
                                    MessageBox.Show(string.Format(xmlFileExistingMessege, salesTermsFileName), messageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                }
                            }
                            else if (CatalogFileRadioButton.Checked)
                            {
                                if (CheckXMLFileForExist(catalogFileName))
                                {
                                    CatalogFileFromExcel(records, path);
                                }
                                else
                                {
                                    MessageBox.Show(string.Format(xmlFileExistingMessege, catalogFileName), messageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                }
                            }
                            else
                            {
                                MessageBox.Show("Выберите тип файла xml!", messageBoxTitle);
                            }
                        });



                    }

                }
                else
                {
                    MessageBox.Show("Выбирите Exel-файл", messageBoxTitle);
                }

                csv2xmlBtn.Enabled = true;
            }
            catch (Exception)
            {
                MessageBox.Show(errorMessage, messageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            finally
            {
              csv2xmlBtn.Enabled = true;
            }
        }
        /// <summary>
        /// The result is the opposite of the name: true when the file does not exist. For
        /// C:\data\list.xlsx with C:\data\catalog.xml present,
        /// CheckXMLFileForExist(catalogFileName) returns false. The folder comes from the text box,
        /// the same folder the builders save into.
        /// </summary>
        private bool CheckXMLFileForExist(string file)
        {
            string xmlFile = Path.GetDirectoryName(csvFilePath.Text) + "\\" + file;
            if (!File.Exists(xmlFile))
            {
                return true;
            }
            else
                return false;
        }

        private void Csv2Xml()
        {
            // The comparison is exact and case-sensitive: "list.XLSX" goes to CsvRead, and so does
            // ".csv" or any other extension.
            if (Path.GetExtension(csvFilePath.Text) == ".xls" || Path.GetExtension(csvFilePath.Text) == ".xlsx")
            {
                ExcelRead();
            }
            else
            {
                CsvRead();
            }
        }
        /// <summary>
        /// Returns a run of 10 to 13 digits that ends the string. "Pen 4601234567890" yields
        /// "4601234567890". With 15 trailing digits the leftmost match that still reaches the end
        /// is the last 13. A trailing space, or fewer than 10 digits, gives "". Match.Value is ""
        /// when nothing matches.
        /// </summary>
        private string GetBarCodeFromName(string str)
        {
            var regex = new Regex(@"\d{10,13}$");
            var result = regex.Match(str).Value;
            if (result != null)
            {
                return result;
            }
            else 
                return "";
        }
        /// <summary>
        /// Removes every whitespace character, including non-breaking spaces, so "1 250,00" becomes
        /// "1250,00". The decimal comma is kept. Regex.Replace throws on null, which is why the
        /// Excel builders pass the price through CheckValueToNull first.
        /// </summary>
        private string ClenPrice(string str)
        {
            var regex = new Regex(@"\s+");
            return regex.Replace(str, "");
        }
        /// <summary>
        /// Builds yml_catalog with a date attribute, a shop header and one offer per record, then
        /// saves it as sales_terms.xml in xmlFilePath. Name and Price are used unchanged, so a null
        /// in either makes the call fail and the caller shows the generic error.
        /// </summary>
        private void SalesTermsFile(IEnumerable<CSVFields> data, string xmlFilePath)
        {

            XElement FileXml = new XElement("yml_catalog", new XAttribute("date", ToRfc3339String(DateTime.Now)));

            XElement shop = new XElement("shop",
            new XElement("name", shopName),
            new XElement("company", shopCompany),
            new XElement("url", shopURL),
            new XElement("platform", platform),
            new XElement("version", version),
            new XElement("agency", agency),
            new XElement("email", shopeEmail),
            new XElement("delivery-options", new XElement("option", new XAttribute("cost", ""), new XAttribute("days", "4"), new XAttribute("order-before", "18"))),
            new XElement("pickup-options", new XElement("option", new XAttribute("cost", ""), new XAttribute("days", "4"), new XAttribute("order-before", "18")))
            );


            XElement offers = new XElement("offers");
            foreach (CSVFields item in data)
            {
                // The offer url is the search URL plus the barcode taken from the name, so a name
                // without a trailing barcode gives the bare search URL. store and count copy
                // Enabled and Quantity as they are.
                offers.Add(new XElement("offer",
                    new XAttribute("id", item.Product_id),
                    new XElement("url", searchURL + GetBarCodeFromName(item.Name)),
                    new XElement("price", ClenPrice(item.Price)),
                    new XElement("oldprice", ""),
                    new XElement("enable_auto_discounts", manufacturerWarranty),
                    new XElement("currencyId", currencyId),
                    new XElement("vat", ""),
                    new XElement("delivery", manufacturerWarranty),
                    new XElement("pickup", manufacturerWarranty),
                    new XElement("delivery-options", new XElement("option", new XAttribute("cost", ""), new XAttribute("days", "4"), new XAttribute("order-before", "18"))),
                    new XElement("pickup-options", new XElement("option", new XAttribute("cost", ""), new XAttribute("days", "4"), new XAttribute("order-before", "18"))),
                    new XElement("store", item.Enabled),
                    new XElement("count", item.Quantity)
                    ));
            }
            shop.Add(offers);
            FileXml.Add(shop);

            // Uses a fixed backslash separator, so the path is built in Windows form.
            FileXml.Save(xmlFilePath + "\\" + salesTermsFileName);

            MessageBox.Show("Файл sales_terms.xml создан", messageBoxTitle);
        }
        /// <summary>
        /// Writes catalog.xml with one category, id "1", named after the first record's Category1.
        /// Every offer gets categoryId "1" whatever its own Category1 is. With no records,
        /// FirstOrDefault gives null, which XElement ignores, so the category element has no text.
        /// </summary>
        private void CatalogFile(IEnumerable<CSVFields> data, string xmlFilePath)
        {

            XElement FileXml = new XElement("yml_catalog", new XAttribute("date", ToRfc3339String(DateTime.Now)));

            XElement shop = new XElement("shop",
            new XElement("name", shopName),
            new XElement("company", shopCompany),
            new XElement("url", shopURL),
            new XElement("platform", platform),
            new XElement("version", version),
            new XElement("agency", agency),
            new XElement("email", shopeEmail),
            new XElement("categories", new XElement("category", new XAttribute("id", "1"), data.FirstOrDefault()?.Category1))
            );


            XElement offers = new XElement("offers");
            foreach (CSVFields item in data)
            {
                // The description is wrapped in CDATA so its markup is written unescaped. The
                // barcode comes from the trailing digits of the name, and weight, dimensions,
                // vendor and the warranty fields are the same constants for every offer.
                offers.Add(new XElement("offer",
                    new XAttribute("id", item.Product_id),
                    new XElement("name", item.Name),
                    new XElement("vendor", vendor),
                    new XElement("vendorCode", vendorCode),
                    new XElement("categoryId", "1"),
                    new XElement("picture", item.Image),
                    new XElement("description", new XCData(item.Description)),
                    new XElement("manufacturer_warranty", manufacturerWarranty),
                    new XElement("country_of_origin", countryOrigin),
                    new XElement("barcode", GetBarCodeFromName(item.Name)),
                    new XElement("param", ""),
                    new XElement("weight", weight),
                    new XElement("dimensions", dimensions),
                    new XElement("service-life-days", serviceLifeDays),
                    new XElement("comment-life-days", offerCommentLifeDays),
                    new XElement("warranty-days", warrantyDays),
                    new XElement("comment-warranty", offerCommentWarranty)
                    ));
            }
            shop.Add(offers);
            FileXml.Add(shop);

            FileXml.Save(xmlFilePath + "\\" + catalogFileName);


            MessageBox.Show("Файл catalog.xml создан", messageBoxTitle);

        }

        /// <summary>
        /// Only null is replaced, so an empty string is returned as it is. For example, an empty
        /// Excel description stays empty and does not fall back to the name.
        /// </summary>
        private string CheckValueToNull(string val, string def = "")
        {
            if (val != null)
            {
                return val;
            }
            else return def;
        }

        /// <summary>
        /// Builds the same document as SalesTermsFile. The only difference is that Name and Price
        /// go through CheckValueToNull, so empty cells give an empty barcode and an empty price
        /// instead of an exception.
        /// </summary>
        private void SalesTermsFileFromExcel(IEnumerable<ExcelFields> data, string xmlFilePath)
        {

            XElement FileXml = new XElement("yml_catalog", new XAttribute("date", ToRfc3339String(DateTime.Now)));

            XElement shop = new XElement("shop",
            new XElement("name", shopName),
            new XElement("company", shopCompany),
            new XElement("url", shopURL),
            new XElement("platform", platform),
            new XElement("version", version),
            new XElement("agency", agency),
            new XElement("email", shopeEmail),
            new XElement("delivery-options", new XElement("option", new XAttribute("cost", ""), new XAttribute("days", "4"), new XAttribute("order-before", "18"))),
            new XElement("pickup-options", new XElement("option", new XAttribute("cost", ""), new XAttribute("days", "4"), new XAttribute("order-before", "18")))
            );


            XElement offers = new XElement("offers");
            foreach (ExcelFields item in data)
            {
                offers.Add(new XElement("offer",
                    new XAttribute("id", item.Product_id),
                    new XElement("url", searchURL + GetBarCodeFromName(CheckValueToNull(item.Name, ""))),
                    new XElement("price", ClenPrice(CheckValueToNull(item.Price, ""))),
                    new XElement("oldprice", ""),
                    new XElement("enable_auto_discounts", manufacturerWarranty),
                    new XElement("currencyId", currencyId),
                    new XElement("vat", ""),
                    new XElement("delivery", manufacturerWarranty),
                    new XElement("pickup", manufacturerWarranty),
                    new XElement("delivery-options", new XElement("option", new XAttribute("cost", ""), new XAttribute("days", "4"), new XAttribute("order-before", "18"))),
                    new XElement("pickup-options", new XElement("option", new XAttribute("cost", ""), new XAttribute("days", "4"), new XAttribute("order-before", "18"))),
                    new XElement("store", item.Enabled),
                    new XElement("count", item.Quantity)
                    ));
            }
            shop.Add(offers);
            FileXml.Add(shop);

            FileXml.Save(xmlFilePath + "\\" + salesTermsFileName);

            MessageBox.Show("Файл sales_terms.xml создан", messageBoxTitle);
        }
           
        /// <summary>
        /// Matches CatalogFile except for null handling. A null Description falls back to the Name,
        /// and a null Name falls back to "". An XCData needs non-null text, so the description can
        /// never be null here.
        /// </summary>
        private void CatalogFileFromExcel(IEnumerable<ExcelFields> data, string xmlFilePath)
            {

                XElement FileXml = new XElement("yml_catalog", new XAttribute("date", ToRfc3339String(DateTime.Now)));

                XElement shop = new XElement("shop",
                new XElement("name", shopName),
                new XElement("company", shopCompany),
                new XElement("url", shopURL),
                new XElement("platform", platform),
                new XElement("version", version),
                new XElement("agency", agency),
                new XElement("email", shopeEmail),
                new XElement("categories", new XElement("category", new XAttribute("id", "1"), data.FirstOrDefault()?.Category1))
                );


                XElement offers = new XElement("offers");
                foreach (ExcelFields item in data)
                {
                    offers.Add(new XElement("offer",
                        new XAttribute("id", item.Product_id),
                        new XElement("name", CheckValueToNull(item.Name, "")),
                        new XElement("vendor", vendor),
                        new XElement("vendorCode", vendorCode),
                        new XElement("categoryId", "1"),
                        new XElement("picture", CheckValueToNull(item.Image, "")),
                        new XElement("description", new XCData(CheckValueToNull(item.Description, CheckValueToNull(item.Name, "")))),
                        new XElement("manufacturer_warranty", manufacturerWarranty),
                        new XElement("country_of_origin", countryOrigin),
                        new XElement("barcode", GetBarCodeFromName(CheckValueToNull(item.Name, ""))),
                        new XElement("param", ""),
                        new XElement("weight", weight),
                        new XElement("dimensions", dimensions),
                        new XElement("service-life-days", serviceLifeDays),
                        new XElement("comment-life-days", offerCommentLifeDays),
                        new XElement("warranty-days", warrantyDays),
                        new XElement("comment-warranty", offerCommentWarranty)
                        ));
                }
                shop.Add(offers);
                FileXml.Add(shop);

                FileXml.Save(xmlFilePath + "\\" + catalogFileName);


                MessageBox.Show("Файл catalog.xml создан", messageBoxTitle);

            }
       
        /// <summary>
        /// The Copy effect is set only when the data holds file paths. For anything else the effect
        /// stays None and Windows refuses the drop.
        /// </summary>
        private void AddDragNDropCopyEffect(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Copy;
        }
        private void MainForm_DragEnter(object sender, DragEventArgs e)
        {
            AddDragNDropCopyEffect(sender, e);
        }
        private void MainForm_DragDrop(object sender, DragEventArgs e)
        {
            // Only the first of several dropped files is used. The rest are ignored.
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (File.Exists(files[0]))
            {
                // The extension match is exact and case-sensitive, so "list.CSV" is silently
                // ignored and the text box keeps its previous path.
                if (Path.GetExtension(files[0]) == ".csv" || Path.GetExtension(files[0]) == ".xls" || Path.GetExtension(files[0]) == ".xlsx")
                {
                    csvFilePath.Text = files[0] ?? "";
                }
            }
        }
    }
}
