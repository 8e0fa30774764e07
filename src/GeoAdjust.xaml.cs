/*
 * Lets the user pick a scale model, a country and a postal code, looks up the geo code and g value
 * for that location, then prints a label and logs the instrument. The constructor loads the
 * country and model lists from CSV files in a GRAM folder under the user's Documents folder and
 * attaches every handler. The text handlers and CheckPostalCode keep geoCode, geoForce and the
 * main window's SAP fields up to date. DC_Report_Click reads those fields to write DCLabel.csv,
 * shows it in APLabelGrid and appends a line to the factory log. Closing only hides the window, so
 * the same instance and its state are reused.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;


namespace PC_ALTADOR
{
    /// <summary>
    /// Interaction logic for GeoAdjust.xaml
    /// </summary>
    public partial class GeoAdjust : MetroWindow
    {

        /// <summary>
        /// Filled from Country.csv. CheckPostalCode matches the selected combo entry to a country
        /// by name, not by position.
        /// </summary>
        private readonly List<Country> countries;
        /// <summary>
        /// After the first entry is removed, the list lines up one to one with comboModel's items.
        /// The two combo handlers index into it with the combo's index.
        /// </summary>
        private readonly List<PlatformModel> Scale_Model;
        /// <summary>
        /// Written into the label as the geo code. It is set either from txtGeoCode, which holds
        /// only 0 to 31, or from column 10 of a matching postal code row.
        /// </summary>
        private string geoCode;
        /// <summary>
        /// Written into the label as g. It holds typed text as is, or column 9 of a matching postal
        /// code row.
        /// </summary>
        private string geoForce;
        private MainWindow mainWindow;
        /// <summary>
        /// Set by the Cancel button and reset to false on every report click, after the duplicate
        /// check.
        /// </summary>
        private bool cancel_DC;
        private string AppPath
        {
            // Creates the GRAM folder on every read if it is missing, so callers can write into
            // the returned path straight away.
            get
            {   var folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (!Directory.Exists(folder + "\\GRAM"))
                {
                    Directory.CreateDirectory(folder + "\\GRAM");
                }
                folder += "\\GRAM";
                return folder;
            }
        }

        public GeoAdjust(MainWindow mainWindow)
        {
            this.mainWindow= mainWindow;

            // A missing or malformed CSV file leaves its list empty, so the handlers below are
            // still attached and GeoAdjust_ContentRendered reports a missing file.
            try
            {
                InitializeComponent();

                countries = ReadCountriesCSV(AppPath+"\\Country")?.ToList() ?? new List<Country>();

                comboCountry.Items.Clear();
                foreach (Country item in countries)
                {
                    comboCountry.Items.Add(item.CountryName);
                }

                Scale_Model= mainWindow.ReadCSV(AppPath + "\\ALTADOR scale models.csv")?.ToList() ?? new List<PlatformModel>();
                comboModel.Items.Clear();
                // Drops the first entry before filling the combo, so combo index i maps to
                // Scale_Model[i]. ComboModel_SelectionChanged depends on this match. An empty list
                // stays empty.
                Scale_Model.Remove(Scale_Model.FirstOrDefault());
                foreach (var item in Scale_Model)
                {
                    comboModel.Items.Add(item.SAPCode + " " + item.ModelName);
                }


                DataContext = this;
                // ComboBox has no TextChanged event of its own. This catches the routed
                // TextChanged that bubbles up from the editable combo's inner text box.
                comboModel.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(ComboModel_TextChanged));
                comboModel.SelectionChanged += ComboModel_SelectionChanged;

                ContentRendered += GeoAdjust_ContentRendered;

                txtSAPCode.TextChanged += TxtSAPCode_TextChanged;
                txtSAPCode.LostFocus += TxtSAPCode_LostFocus;
                txtPostalCode.TextChanged += TxtPostalCode_TextChanged;
                comboCountry.DropDownClosed += ComboCountry_DropDownClosed;
                txtGeoCode.TextChanged += TxtGeoCode_TextChanged;
                txtGForce.TextChanged += TxtGForce_TextChanged;
                DC_Report.Click += DC_Report_Click;
                DC_Cancel.Click += DC_Cancel_Click;

                Closing += GeoAdjust_Closing;
            }
            catch
            {
            }
        }

        private void TxtGForce_TextChanged(object sender, TextChangedEventArgs e)
        {
            geoForce = txtGForce.Text;
        }

        /// <summary>
        /// Keeps only a whole number from 0 to 31 and clears anything else. For example, "12"
        /// stays, while "32", "-1" or "1a" empties the box. It also runs when CheckPostalCode
        /// copies a CSV value into the box, so an out-of-range geo code from the file is cleared
        /// here too.
        /// </summary>
        private void TxtGeoCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            geoCode = txtGeoCode.Text;
            if (!Int32.TryParse(geoCode, out int result))
            {
                txtGeoCode.Text = "";
                geoCode = "";
            }
            else
            {
                if ((result < 0) || (result > 31))
                {
                    txtGeoCode.Text = "";
                    geoCode = "";
                }
            }
        }

        /// <summary>
        /// Pushes every keystroke to the main window in upper case, so SAP_Code follows the box
        /// even before the lookup on focus loss.
        /// </summary>
        private void TxtSAPCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            mainWindow.SAP_Code = txtSAPCode.Text.ToUpper();
        }

        /// <summary>
        /// Runs the exact, upper-cased SAP code lookup only when the box loses focus, so partial
        /// typing isn't rejected. An unknown code clears the code, the product name and the model
        /// selection.
        /// </summary>
        private void TxtSAPCode_LostFocus(object sender, RoutedEventArgs e)
        {
            var search = mainWindow.ReadCSV(AppPath + "\\ALTADOR scale models")?.ToList().Find(x => x.SAPCode == txtSAPCode.Text.ToUpper());
            if (search==null)
            {
                txtSAPCode.Text = "";
                mainWindow.SAP_Name = "";
                txtProductName.Text = "";
                mainWindow.SAP_Name = "";
                comboModel.SelectedIndex = -1;
            }
            else
            {
                mainWindow.SAP_Name = search.ModelName;
                txtProductName.Text = search.ModelName;
                comboModel.Text=search.SAPCode+" "+search.ModelName ;

            }

            // Switches the button caption by the code's last character. A code ending in "M", such
            // as "AB12M", gives the DC report caption. Anything else, including an empty box,
            // gives the geo label caption.
            if (txtSAPCode.Text.Length>0)
            {
                if (txtSAPCode.Text.ToUpper().Substring(txtSAPCode.Text.Length - 1, 1) == "M")
                {
                    DC_Report.Content = "PRINT DC REPORT";
                }
                else
                {
                    DC_Report.Content = "PRINT GEO LABEL";
                }
            }
            else
            {
                DC_Report.Content = "PRINT GEO LABEL";
            }
        }

        private async void DC_Report_Click(object sender, RoutedEventArgs e)
        {
            // The duplicate-label check runs only for a positive serial number. Otherwise the
            // label is built straight away.
            if (mainWindow.Scale.SerialNumber > 0)
            {

                string[] logStrAll;
                logStrAll = File.Exists(mainWindow.FactoryLogFilePath) ? File.ReadAllLines(mainWindow.FactoryLogFilePath) : new string[0];
                // From version 2.35 the reference date is fixed. Older versions build it from
                // MainWindow's month, day and year, and the branches below read the date from
                // different ';' fields (1 versus 0).
                string referenceDate = (MainWindow.version >= 2.35) ? "2024-04-27" : MainWindow.month + "-" + MainWindow.day + "-" + MainWindow.year;
                bool found = false;
                if (MainWindow.version >= 2.35)
                {
                    // Log lines are matched on the serial padded to ten digits, so serial 1234 is
                    // searched as "0000001234".
                    var rowSN = logStrAll.Where(s => s.Contains(mainWindow.Scale.SerialNumber.ToString("0000000000"))).ToList();
                    found = rowSN.Any();
                    if (found)
                    {
                        foreach (var row in rowSN)
                        {
                            string[] logStr = row.Split(';');
                            DateTime rowDate = new DateTime();
                            if ((DateTime.TryParse(logStr[1], out rowDate)) && (Convert.ToDateTime(referenceDate) < Convert.ToDateTime(logStr[1])))
                            {
                                if (cancel_DC)
                                {
                                    break;
                                }
                                found = true;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    var rowSN = logStrAll.Where(s => s.Contains(mainWindow.Scale.SerialNumber.ToString("0000000000"))).ToList();
                    found = rowSN.Any();
                    if (found)
                    {
                        foreach (var row in logStrAll)
                        {
                            if (row.Contains(mainWindow.Scale.SerialNumber.ToString("0000000000")))
                            {
                                string[] logStr = row.Split(';');
                                DateTime rowDate = new DateTime();
                                if ((DateTime.TryParse(logStr[0], out rowDate)) && (Convert.ToDateTime(referenceDate) < Convert.ToDateTime(logStr[0])))
                                {
                                    found = true;
                                    break;
                                }
                            }
                        }
                    }

                }
                if (found)
                {
                    MessageDialogResult result = await DialogManager.ShowMessageAsync(this,
                                                         "WARNING",
                                                         "EXTREM label already built for this instrument.",
                                                         MessageDialogStyle.AffirmativeAndNegative,
                                                         new MetroDialogSettings()
                                                         {
                                                             AffirmativeButtonText = "TO CONTINUE",
                                                             NegativeButtonText = "TO CANCEL",
                                                             AnimateShow = true,
                                                             AnimateHide = false
                                                         });

                    // Choosing the negative button leaves before any file is written or logged.
                    if (result == MessageDialogResult.Negative)
                    {
                        return;
                    }
                }
            }
            cancel_DC = false;
            CreateDCLabel($"{AppPath}\\DCLabel.csv");
            APLabelGrid CrylicLabel = new APLabelGrid(mainWindow, this);
            CrylicLabel.Show($@"{AppPath}\DCLabel.csv");
            // The factory record lets the duplicate check above find this instrument next time.
            AppendNewFactoryRecord(txtSAPCode.Text);
        }

        /// <summary>
        /// Writes the DC label file that APLabelGrid shows, one name;value line each.
        /// </summary>
        private void CreateDCLabel(string path)
        {
            // WriteAllLines replaces any earlier DCLabel.csv, so each click shows only the current
            // values.
            File.WriteAllLines(path, new[]
            {
                "SAP code;" + txtSAPCode.Text,
                "Product;" + txtProductName.Text,
                "Serial number;" + mainWindow.Scale.SerialNumber.ToString("0000000000"),
                "Type;" + mainWindow.Scale.Type,
                "Definition;" + mainWindow.Scale.DefinitionString,
                "Geo code;" + geoCode,
                "g;" + geoForce,
                "Country;" + comboCountry.Text,
                "Postal code;" + txtPostalCode.Text
            });
        }

        private void DC_Cancel_Click(object sender, RoutedEventArgs e)
        {
            cancel_DC=true;
        }

        /// <summary>
        /// Cancelling the close keeps the window alive for reuse. Close() called in
        /// GeoAdjust_ContentRendered also ends up here, so a missing file hides the window rather
        /// than disposing it.
        /// </summary>
        private void GeoAdjust_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        private async void GeoAdjust_ContentRendered(object sender, EventArgs e)
        {
            // Both lookup files must exist before the window takes the main window's SAP values.
            // Without PostalCodeArea.csv, CheckPostalCode would fail when it reads the file.
            if (!File.Exists(AppPath + "\\PostalCodeArea.csv"))
            {
                await DialogManager.ShowMessageAsync(this, "ERROR", "Postal code file not found.", MessageDialogStyle.Affirmative);
                this.Close();
                return;
            }
            if (!File.Exists(AppPath + "\\Country.csv"))
            {
                await DialogManager.ShowMessageAsync(this, "ERROR", "Countries file not found.", MessageDialogStyle.Affirmative);
                this.Close();
                return;
            }
            // Setting the text raises TxtSAPCode_TextChanged, which writes the value back to the
            // main window in upper case.
            txtSAPCode.Text = mainWindow.SAP_Code;
            txtProductName.Text = mainWindow.SAP_Name;
            txtProductName.IsEnabled = false;
        }

        private void ComboCountry_DropDownClosed(object sender, EventArgs e)
        {
            CheckPostalCode();
        }
        private void TxtPostalCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            CheckPostalCode();
        }
        /// <summary>
        /// Builds a lookup key from the country code and the postal code, then scans
        /// PostalCodeArea.csv for a row whose column 2 equals that key. A hit fills and locks the
        /// geo code and g boxes. No country, or fewer than three characters, clears and unlocks
        /// them so the user can type values.
        /// </summary>
        private void CheckPostalCode()
        {
            string csvDownPath = AppPath + "\\PostalCodeArea.csv";
            var country = countries.Find(x => x.CountryName.Equals(comboCountry.SelectionBoxItem));
            if (country == null)
            {
                lblGEO.Content = "";
                geoCode = "";
                geoForce = "";
                txtGeoCode.IsEnabled=true;
                txtGeoCode.Text = "";
                txtGForce.Text = "";
                txtGForce.IsEnabled = true;
                return;
            }
            int code_len = Convert.ToInt16(country.CodeLen);
            string postalKey = txtPostalCode.Text.ToUpper();
            if (postalKey.Length < 3)
            {
                lblGEO.Content = "";
                geoCode = "";
                geoForce = "";
                txtGeoCode.IsEnabled = true;
                txtGeoCode.Text = "";
                txtGForce.Text = "";
                txtGForce.IsEnabled = true;
                return;
            }
            // For SK and CZ the whole postal code is kept with its spaces removed, so "811 01"
            // becomes "SK81101".
            if ((country.CountryCode == "SK") || (country.CountryCode == "CZ"))
            {
                postalKey = postalKey.Replace(" ", "");
                postalKey = country.CountryCode + postalKey;
            }
            else
            {
                if (country.CountryCode == "GB")
                {
                    // For GB the key is finally built only from the characters above '9', that is
                    // the letters, upper-cased and left-padded to three with zeros. For example,
                    // "W1 2" gives "W", which becomes "00W" and then "GB00W". Padding never
                    // shortens the text, so five letters stay five.
                    postalKey = postalKey.Replace(" ", "0");
                    postalKey = (country.CountryCode + postalKey.Substring(0, 3));
                    string postalLetters = "";
                    for (int i = 0; i < txtPostalCode.Text.Length; i++)
                    {
                        if (Convert.ToChar(txtPostalCode.Text.Substring(i, 1)) > '9')
                        {
                            postalLetters = postalLetters + txtPostalCode.Text.Substring(i, 1).ToUpper();
                        }
                    }
                    postalLetters = String.Format("{0,3}", postalLetters);
                    postalLetters = postalLetters.Replace(" ", "0");
                    postalKey = country.CountryCode + postalLetters;
                }
                else
                {
                    // Other countries are right-aligned to five or six characters by CodeLen, with
                    // zeros in place of spaces, and cut to the first three. For example, "1010"
                    // with CodeLen 4 becomes " 1010", then "01010", then "010", and is prefixed
                    // with the country code.
                    if (code_len < 5)
                    {
                        postalKey = String.Format("{0,5}", postalKey);
                    }
                    else
                    {
                        postalKey = String.Format("{0,6}", postalKey);
                    }
                    postalKey = postalKey.Replace(" ", "0");
                    postalKey = (country.CountryCode + postalKey.Substring(0, 3));
                }
            }
            // Every row must have at least 14 ';' fields, or the indexing below throws. Each row
            // that doesn't match clears the fields, so a full scan without a hit leaves them
            // cleared and unlocked. An empty file leaves the earlier values in place.
            var rows = File.ReadLines(csvDownPath, Encoding.UTF7);
            foreach (string row in rows)
            {
                var newrow = row.Split(';');
                PstlCode pc = new PstlCode(newrow[0], newrow[1], newrow[2], newrow[3], newrow[4], newrow[5], newrow[6], newrow[7], newrow[8], newrow[9], newrow[10], newrow[11],newrow[12],newrow[13]);
                if (postalKey == newrow[2])
                {
                    lblGEO.Content = ("GEO " + newrow[10] + "   /   g = " + newrow[9] + "m/s²\r\n" + newrow[3]);
                    geoCode = newrow[10];
                    geoForce = newrow[9];
                    txtGeoCode.Text = geoCode;
                    txtGeoCode.IsEnabled = false;
                    txtGForce.Text = geoForce;
                    txtGForce.IsEnabled = false;
                    return;
                }
                else
                {
                    lblGEO.Content = "";
                    geoCode = "";
                    geoForce = "";
                    txtGeoCode.IsEnabled = true;
                    txtGeoCode.Text = "";
                    txtGForce.Text = "";
                    txtGForce.IsEnabled = true;
                }
            }
        }
        private void ComboModel_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Searches only once more than two characters are typed, taking the first model whose
            // code or name contains the text, case-insensitively. The code match is applied last,
            // so it wins. If the text is in the name of entry 4 and the code of entry 7, index 7
            // is selected.
            if (comboModel.Text.Length > 2)
            {
                var search_refer = Scale_Model.FindIndex(x => x.SAPCode.ToUpper().IndexOf(comboModel.Text.ToUpper()) > -1);
                var search_name = Scale_Model.FindIndex(x => x.ModelName.ToUpper().IndexOf(comboModel.Text.ToUpper()) > -1);
                if (search_name > -1)
                {
                    comboModel.SelectedIndex = search_name;
                }
                if (search_refer > -1)
                {
                    comboModel.SelectedIndex = search_refer;
                }
            }
        }

        /// <summary>
        /// A cleared selection (-1) leaves the SAP code and product name as they are.
        /// </summary>
        private void ComboModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (comboModel.SelectedIndex > -1)
            {
                txtSAPCode.Text = Scale_Model[comboModel.SelectedIndex].SAPCode;
                txtProductName.Text = Scale_Model[comboModel.SelectedIndex].ModelName;
            }
        }
        
        /// <summary>
        /// Writes only the header line. It is called just before the first record, when the log
        /// file doesn't exist yet. Three column names come from the main window's field labels.
        /// </summary>
        private void CreateLog(string filename)
        {
            using (StreamWriter w = File.AppendText(filename))
            {

                w.Write("Timestamp;");
                w.Write("Date;");
                w.Write("Time;");
                w.Write("MachineName;");
                w.Write("UserName;");
                w.Write("ScaleName;");
                w.Write("SerialNumber;");
                w.Write("IP_Address;");
                w.Write("ComPort;");
                w.Write(mainWindow.Field_1_Lbl + ";");
                w.Write(mainWindow.Field_2_Lbl + ";");
                w.Write(mainWindow.Field_3_Lbl + ";");
                w.Write("Brut;");
                w.Write("Tare;");
                w.Write("Net;");
                w.Write("Unit;");
                w.Write("IsManualTare;");
                w.WriteLine();
            }
        }
        /// <summary>
        /// Appends one ';' line per printed label: time, machine, user, SAP code and name, serial,
        /// type, firmware, WiFi board, seal state, definition and adjustment values. If the SAP
        /// code isn't found in the model list, the typed code is written with an empty name field.
        /// </summary>
        private void AppendNewFactoryRecord(string model)
        {
            PlatformModel platformModel = null;
            if (!File.Exists(mainWindow.FactoryLogFilePath))
            {
                CreateLog(mainWindow.FactoryLogFilePath);
            }
            platformModel = mainWindow.ReadCSV(AppPath + "\\ALTADOR scale models")?.ToList().Find(x => x.SAPCode == model);
            using (StreamWriter w = File.AppendText(mainWindow.FactoryLogFilePath))
            {
                w.Write(DateTime.Now.ToString() + ";");
                w.Write(Environment.MachineName + ";");
                w.Write(Environment.UserName + ";");
                if (platformModel != null)
                {
                    w.Write(platformModel.SAPCode + ";");
                    w.Write(platformModel.ModelName + ";");
                }
                else
                {
                    w.Write(model + ";");
                    w.Write(";");
                }
                w.Write(mainWindow.Scale.SerialNumber.ToString("0000000000") + ";");
                w.Write(mainWindow.Scale.Type + ";");
                w.Write(mainWindow.Scale.FirmwareVersion + ";");
                w.Write(mainWindow.Scale.WiFiBoardType + ";");
                w.Write(mainWindow.Scale.SealSwitchState + ";");
                if (mainWindow.Scale.RangeModeCode == 0)
                {
                    w.Write(mainWindow.Scale.DefinitionString + ";");
                }
                else if (mainWindow.Scale.RangeModeCode == 1)
                {
                    var definitionStr = $"R1 Max1 {mainWindow.Scale.CurMax}{mainWindow.Scale.W_Unit} Min1 {20 * mainWindow.Scale.CurEsc}{mainWindow.Scale.W_Unit} e1={mainWindow.Scale.CurEsc}{mainWindow.Scale.W_Unit} / R2 Max2 {mainWindow.Scale.Max2}{mainWindow.Scale.W_Unit} Min2 {20 * mainWindow.Scale.E2}{mainWindow.Scale.W_Unit} e2={mainWindow.Scale.E2}{mainWindow.Scale.W_Unit}";
                    w.Write(definitionStr + ";");
                }
                else
                {
                    w.Write(mainWindow.Scale.DefinitionString + ";");
                }
                w.Write(mainWindow.Scale.InitZero.ToString() + ";");
                w.Write(mainWindow.Scale.SlopeFactor.ToString() + ";");
                w.Write(mainWindow.Scale.VEsc + ";");
                w.Write(mainWindow.Scale.CtsEsc.ToString() + ";");
                w.Write(mainWindow.Scale.Geo_Adjust + ";");
                w.Write(mainWindow.Scale.Geo_Local + ";");
                w.WriteLine();
            }
        }
        /// <summary>
        /// Fills the BarTender template "Scale adjust.btw" from the main window's text boxes,
        /// prints it and quits BarTender without saving the template. The two firmware version
        /// fields are joined with no separator.
        /// </summary>
        internal void PrintAdjustLabel()
        {
            var btApp = new BarTender.Application();
            BarTender.IBtFormat btFormat;

            btFormat = btApp.Formats.Open(AppPath + "\\Scale adjust.btw", false, "");
            string geoAdjust = mainWindow.txtgeoadj.Text;
            btFormat.SetNamedSubStringValue("GeoAdjust", geoAdjust);
            string serial = mainWindow.txtSerial.Text;
            btFormat.SetNamedSubStringValue("Serial", serial);
            string geoLoc = mainWindow.txtgeoloc.Text;
            btFormat.SetNamedSubStringValue("Geo", geoLoc);
            string FWVersion = mainWindow.txtVersion.Text + mainWindow.txtVersionInternal.Text;
            btFormat.SetNamedSubStringValue("FWVersion", FWVersion);
            btFormat.PrintOut(true, false);
            btApp.Quit(BarTender.BtSaveOptions.btDoNotSaveChanges);
        }

        /// <summary>
        /// A missing file, or a line with fewer than three ';' fields, makes this return null. The
        /// list is built inside the try, so a short line ends in the catch.
        /// </summary>
        private IEnumerable<Country> ReadCountriesCSV(string fileName)
        {
            try
            {
                // ChangeExtension adds ".csv", so the constructor can pass a path without an
                // extension. Each line must have at least three ';' fields: name, code and code
                // length, in that order.
                return File.ReadAllLines(Path.ChangeExtension(fileName, ".csv"), Encoding.UTF7)
                     .Select(line =>
                     {
                         var newrow = line.Split(';');
                         return new Country(newrow[0], newrow[1], newrow[2]);
                     }).ToList();
            }
            catch 
            {
                return null;
            }
          
        }

    }
}
