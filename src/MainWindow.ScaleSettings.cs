/*
 * Runs the scale settings screen of the main window. Choosing a device in AltadorList makes it the
 * shared Scale, starts its serial or UDP communication, loads its definition and fills the
 * settings controls from it, and then attaches the window to its events. Every other handler reads
 * or changes that Scale, so a selection must have been made first. The span, zero and file-restore
 * handlers send their changes between the same pair of framed commands. The combo handlers copy
 * the picked value into Scale and reselect the item that matches Scale when the value comes back
 * unchanged.
 */
using MahApps.Metro.Controls.Dialogs;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PC_ALTADOR
{
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Flags the window's lock state. The setter calls OnLockChanged on every assignment, even
        /// when the value is unchanged.
        /// </summary>
        public bool LockUserSettings
        {
            get
            {
                return this.lockusersettings;
            }
            set
            {
                this.lockusersettings = value;
                this.OnLockChanged();
            }
        }
        /// <summary>
        /// Same pattern as LockUserSettings: the setter stores the value and then calls
        /// OnLockChanged on every assignment.
        /// </summary>
        public bool LockFactorySettings
        {
            get
            {
                return this.lockfactorysettings;
            }
            set
            {
                this.lockfactorysettings = value;
                this.OnLockChanged();
            }
        }
        /// <summary>
        /// Loads the picked device and configures the whole settings screen from it. It shows
        /// progress, swaps the list for the scale view, and disposes and clears AvailableXTREMS. It
        /// then sets up communication, reads the definition and initialises the scale. After that
        /// it mirrors the scale's values into the combos and panels, rebinds the window and
        /// attaches the live event handlers. The steps run synchronously on the UI thread.
        /// </summary>
        private void AltadorList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            // A cleared selection (index -1) does nothing, so emptying or resetting the list does
            // not reload a device.
            if (AltadorList.SelectedIndex < 0) { return; }

            SelScale.IsActive = true;
            Progress_count.Visibility = System.Windows.Visibility.Visible;
            AltadorList.Visibility = System.Windows.Visibility.Collapsed;
            ViewLogButton.Visibility = System.Windows.Visibility.Visible;
            this.MainGrid.Background = System.Windows.Media.Brushes.Transparent;

            this.Scale = (ALTADOR)AltadorList.SelectedItem;

            foreach (ALTADOR S in AvailableXTREMS) { S.Dispose(); }

            AvailableXTREMS.Clear();
            progressCount = 0;
            // ConnectProgress is attached before the init calls, so progress raised during
            // communication setup and GetScaleDef reaches Scale_ConnectProgress.
            this.Scale.ConnectProgress += new EventHandler(this.Scale_ConnectProgress);


            // Udp picks the transport. Other handlers in this file use the same flag to choose
            // between SendCommand and writing straight to ComPort.
            if (this.Scale.Udp == false) { this.Scale.Init_SerialPort(); }
            else { this.Scale.Init_Udp_Comms(); }

            this.Scale.GetScaleDef();
            this.Scale.Init_Scale();

            Progress_count.Visibility = System.Windows.Visibility.Hidden;
            this.Title = this.Scale.Name;
            this.tabALTADORSettings.Visibility = Visibility.Collapsed;
            ViewLogButton.Visibility = System.Windows.Visibility.Visible;
            this.MainGrid.Background = System.Windows.Media.Brushes.Transparent;

            SelScale.IsActive = false;

            comboBaud.SelectedIndex = Scale.BaudRateCode;
            comboRange.SelectedIndex = Scale.RangeModeCode;
            // W_UnitCode counts from 1 and the combo counts from 0. For example, unit code 2
            // selects combo index 1.
            comboUnit.SelectedIndex = Scale.W_UnitCode - 1;

            // Finds the item whose text equals CurEsc. If none matches, FirstOrDefault gives null
            // and IndexOf then gives -1, which clears the selection. ComboEsc_SelectionChanged
            // ignores that case through its own negative-index guard.
            var c = comboEsc.Items.OfType<ComboBoxItem>().FirstOrDefault(x => x.Content.ToString() == Scale.CurEsc.ToString());
            comboEsc.SelectedIndex = comboEsc.Items.IndexOf(c);
            var s = comboEsc2.Items.OfType<ComboBoxItem>().FirstOrDefault(x => x.Content.ToString() == Scale.E2.ToString());
            comboEsc2.SelectedIndex = comboEsc2.Items.IndexOf(s);

            // Only the four board types listed here change the network panels. Any other string
            // leaves their visibility as it was.
            if (this.Scale.WiFiBoardType == "WiFi")
            {
                NetWiFiAP.Visibility = Visibility.Visible;
                NetWiFiSTA.Visibility = Visibility.Visible;
                Network.Visibility = Visibility.Hidden;
                LTE.Visibility = Visibility.Hidden;
            }
            if (this.Scale.WiFiBoardType == "Ethernet")
            {
                NetWiFiAP.Visibility = Visibility.Hidden;
                NetWiFiSTA.Visibility = Visibility.Hidden;
                Network.Visibility = Visibility.Visible;
                LTE.Visibility = Visibility.Hidden;
            }
            if (this.Scale.WiFiBoardType == "LTE")
            {
                NetWiFiAP.Visibility = Visibility.Hidden;
                NetWiFiSTA.Visibility = Visibility.Hidden;
                Network.Visibility = Visibility.Hidden;
                LTE.Visibility = Visibility.Visible;
            }
            if (this.Scale.WiFiBoardType == "Not present")
            {
                NetWiFiAP.Visibility = Visibility.Hidden;
                NetWiFiSTA.Visibility = Visibility.Hidden;
                Network.Visibility = Visibility.Hidden;
                LTE.Visibility = Visibility.Hidden;
            }


            // Range mode 0 hides the second-range label, maximum and interval controls; modes 1
            // and 2 show them. ComboRange_SelectionChanged repeats the same rule when the user
            // changes mode.
            if (Scale.RangeModeCode == 0)
            {
                lblR1.Visibility = System.Windows.Visibility.Hidden;
                lblR2.Visibility = System.Windows.Visibility.Hidden;
                txtMax2.Visibility = System.Windows.Visibility.Hidden;
                comboEsc2.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                lblR1.Visibility = System.Windows.Visibility.Visible;
                lblR2.Visibility = System.Windows.Visibility.Visible;
                txtMax2.Visibility = System.Windows.Visibility.Visible;
                comboEsc2.Visibility = System.Windows.Visibility.Visible;
            }

            // Setting DataContext to null and then back to this makes every binding re-read its
            // values from the newly selected Scale. Assigning the same object again would not
            // refresh them.
            this.DataContext = null;
            this.DataContext = this;

            // Earlier weighings are discarded. The list is then shown newest first by sorting on
            // Timestamp in descending order.
            Weighing_List.Clear();
            WeighingList.ItemsSource = Weighing_List;
            WeighingList.Items.SortDescriptions.Add(new SortDescription("Timestamp", ListSortDirection.Descending));

            this.Scale.StabilityTime = minStabTime;

            // The weight, print, recall and name handlers are attached only after the controls are
            // filled, so they start from a fully configured screen.
            this.Scale.WeightChanged += new EventHandler(this.Scale_WeightChanged);
            this.Scale.NewStableWeight += new EventHandler(this.Scale_NewStableWeight);
            this.Scale.Print += new EventHandler(this.Scale_Print);
            this.Scale.Recallscaledef += new EventHandler(this.Scale_Recallscaledef);
            this.Scale.NameChanged += new EventHandler(this.Scale_NameChanged);

            // These visibility hooks turn Scale's extra polling on and off to follow which
            // settings tab is on screen.
            this.txtadc.IsVisibleChanged += new DependencyPropertyChangedEventHandler(this.ScaleDefTab_ChangeFocus);
            this.txtVinMin.IsVisibleChanged += new DependencyPropertyChangedEventHandler(this.TxtVinMin_IsVisibleChanged);

        }

       
        private void ScaleDefTab_ChangeFocus(object sender, DependencyPropertyChangedEventArgs e)
        {
            // GetAdcCts stays true only while txtadc is visible, and so only while the tab that
            // shows raw converter counts is open.
            if (txtadc.IsVisible == true) { Scale.GetAdcCts = true; } else { Scale.GetAdcCts = false; }
        }

        private void TxtVinMin_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Voltage counts and temperature are requested together and stopped together,
            // following the visibility of txtVinMin.
            if (txtVinMin.IsVisible == true) { Scale.GetVinCts = true; Scale.GetXTemp = true; } else { Scale.GetVinCts = false; Scale.GetXTemp = false; }
        }

        /// <summary>
        /// Keeps the window title equal to the scale name after it changes on the device. The first
        /// title is set during device selection.
        /// </summary>
        private void Scale_NameChanged(object sender, EventArgs e)
        {
            this.Title = Scale.Name;
        }

        /// <summary>
        /// Recomputes all four voltage labels whenever any of the count boxes changes. Input is
        /// parsed with the current culture and NumberStyles.Any, and text that does not parse
        /// clears its label. Output always uses one decimal and a '.' separator. For example, an
        /// input of 2500 with a KVIN of 100 shows "25.0 Vcc".
        /// </summary>
        private void TxtVin_TextChanged(object sender, TextChangedEventArgs e)
        {
            double vin;
            
            if (Double.TryParse(txtVinMin.Text, NumberStyles.Any, NumberFormatInfo.CurrentInfo, out vin))
            {
                txtVinMinVolt.Text = String.Format(new NumberFormatInfo { NumberDecimalDigits = 1, NumberDecimalSeparator = "." }, "{0:F} Vcc", vin / Scale.KVIN);

            }
            else { txtVinMinVolt.Text = ""; }

            if (Double.TryParse(txtVinMax.Text, NumberStyles.Any, NumberFormatInfo.CurrentInfo, out vin))
            {
                txtVinMaxVolt.Text = String.Format(new NumberFormatInfo { NumberDecimalDigits = 1, NumberDecimalSeparator = "." }, "{0:F} Vcc", vin / Scale.KVIN);

            }
            else { txtVinMaxVolt.Text = ""; }

            // The output counts use the fixed divisor 104.8 instead of Scale.KVIN. For example,
            // 1048 shows "10.0 Vcc".
            if (Double.TryParse(txtVoutMin.Text, NumberStyles.Any, NumberFormatInfo.CurrentInfo, out vin))
            {
                txtVoutMinVolt.Text = String.Format(new NumberFormatInfo { NumberDecimalDigits = 1, NumberDecimalSeparator = "." }, "{0:F} Vcc", vin / 104.8);

            }
            else { txtVoutMinVolt.Text = ""; }

            if (Double.TryParse(txtVoutMax.Text, NumberStyles.Any, NumberFormatInfo.CurrentInfo, out vin))
            {
                txtVoutMaxVolt.Text = String.Format(new NumberFormatInfo { NumberDecimalDigits = 1, NumberDecimalSeparator = "." }, "{0:F} Vcc", vin / 104.8);

            }
            else { txtVoutMaxVolt.Text = ""; }

        }

        /// <summary>
        /// Sets the span from a known weight placed on the scale. SlopeFactor becomes (AdcCts −
        /// zero counts) / (weight × 10^DecimalPlaces), and Cal_Weight becomes the weight in display
        /// steps. For example, AdcCts 600000, zero 100000, weight 10 and 3 decimals give a slope of
        /// 50 and a Cal_Weight of 10000.
        /// </summary>
        private async void AdjustSpan_Click(object sender, RoutedEventArgs e)
        {
            string inputWeight = "";
            double calWeight;
            string ret;
            bool sw_warning = false;

            // The warning text is used only for firmware V2 or V3 with Sw_Lin "1". Otherwise the
            // prompt is the plain one.
            if ((Scale.FirmwareVersionInternal == "V2" || Scale.FirmwareVersionInternal == "V3") && Scale.Sw_Lin == "1") { sw_warning = true; }
            do
            {
                if (sw_warning == false)
                {
                    inputWeight = await this.ShowInputAsync("Enter the calibration weight value:", "Weight");
                }
                else
                {
                    inputWeight = await this.ShowInputAsync("WARNING: Linearity correction is ON.\r\n\r\nEnter the calibration weight value:", "Weight");
                }

                if (inputWeight == null) { return; } //Dialog cancel

            } while (!(Double.TryParse(inputWeight, out calWeight)) || calWeight == 0);

            Scale.SendCommand("\u0002" + "00" + "FFE10100000" + '\u0003' + "\r\n");

            ret = Scale.Get_Param(274, 5); //InitZero
            // When Get_Param returns "-", the zero, slope and calibration weight keep their old
            // values. The closing command is still sent.
            if (ret != "-")
            {
                long zeroRead = Convert.ToInt64(ret);
                Scale.InitZero = zeroRead;

                Scale.SlopeFactor = (Scale.AdcCts - zeroRead) / (calWeight * Math.Pow(10, Scale.DecimalPlaces));
                Scale.Cal_Weight = (long)(calWeight * Math.Pow(10, Scale.DecimalPlaces));
            }

            // Always sent after the opening command above, including when the parameter read
            // failed, so each span adjustment ends the same way it started.
            Scale.SendCommand("\u0002" + "00" + "FFE10110000" + '\u0003' + "\r\n");

        }

     
        /// <summary>
        /// Sends three framed commands, 500 ms apart, over the active transport and then reconnects
        /// through Connect_Click. The sleeps block the UI thread for about a second. Any exception
        /// is reported in a message instead of being thrown.
        /// </summary>
        private void RestoreSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Scale.Udp == true)
                {
                    Scale.SendCommand("\u0002" + "00" + "FFE10100000" + '\u0003' + "\r\n");
                    System.Threading.Thread.Sleep(500);
                    Scale.SendCommand("\u0002" + "00" + "FFEeeee0000" + '\u0003' + "\r\n");
                    System.Threading.Thread.Sleep(500);
                    Scale.SendCommand("\u0002" + "00" + "FFE99990000" + '\u0003' + "\r\n");
                }
                else
                {
                    Scale.ComPort.Write("\u0002" + "00" + "FFE10100000" + '\u0003' + "\r\n");
                    System.Threading.Thread.Sleep(500);
                    Scale.ComPort.Write("\u0002" + "00" + "FFEeeee0000" + '\u0003' + "\r\n");
                    System.Threading.Thread.Sleep(500);
                    Scale.ComPort.Write("\u0002" + "00" + "FFE99990000" + '\u0003' + "\r\n");
                }
                Connect_Click(this, e);
            }
            catch (Exception ex) { ShowMessage("Error restoring factory settings:", ex.Message); }
        }

        private void RestoreAdjust_Click(object sender, RoutedEventArgs e)
        {

            // Lookup tables indexed by the stored codes. Unit code 1 maps to "g ", and range code
            // 0 maps to "Single range". A code outside a table throws and is handled by the catch.
            string[] w_unit = new string[] { "", "g ", "kg", "t ", "lb" };
            string[] rangeMode = new string[] { "Single range", "2 ranges", "2 intervals" };

            // Same path that SaveAdjust_Click writes: AppPath plus the serial number with the .adj
            // extension. This ties each file to one device.
            string fileName = AppPath + "\\" + Scale.SerialNumber + ".adj";
            try
            {
                Scale.SendCommand("\u0002" + "00" + "FFE10100000" + '\u0003' + "\r\n");

                // The file is read by position: line N holds field N after the ';' in the order
                // SaveAdjust_Click writes it. A missing line, bad number or out-of-range code ends
                // up in the catch, which closes the adjustment session; any fields set before the
                // failure keep their new values.
                string[] s = File.ReadAllLines(fileName);
                string[] ss;

                ss = s[0].Split(';');
                Scale.W_UnitCode = Convert.ToInt32(ss[1]);
                Scale.W_Unit = w_unit[Convert.ToInt32(ss[1])];

                ss = s[1].Split(';');
                Scale.DecimalPlaces = Convert.ToInt32(ss[1]);

                ss = s[2].Split(';');
                Scale.RangeModeCode = Convert.ToInt32(ss[1]);
                Scale.RangeMode = rangeMode[Convert.ToInt32(ss[1])];

                ss = s[3].Split(';');
                Scale.CurMax = Convert.ToInt32(ss[1]);

                ss = s[4].Split(';');
                Scale.CurEsc = Convert.ToInt32(ss[1]);

                ss = s[5].Split(';');
                Scale.Max2 = Convert.ToInt32(ss[1]);

                ss = s[6].Split(';');
                Scale.E2 = Convert.ToInt32(ss[1]);

                ss = s[7].Split(';');
                // InitZero is parsed as Int32. A saved value outside that range therefore throws
                // into the catch, leaving the earlier fields already restored.
                Scale.InitZero = Convert.ToInt32(ss[1]);

                ss = s[8].Split(';');
                Scale.SlopeFactor = Convert.ToDouble(ss[1]);

                ss = s[9].Split(';');
                Scale.Geo_Adjust = ss[1];

                ss = s[10].Split(';');
                Scale.Geo_Local = ss[1];

                // The combos are refreshed from the restored values. The same text-matching lookup
                // used during device selection picks the interval items.
                comboRange.SelectedIndex = Scale.RangeModeCode;
                comboUnit.SelectedIndex = Scale.W_UnitCode - 1;
                var c = comboEsc.Items.OfType<ComboBoxItem>().FirstOrDefault(x => x.Content.ToString() == Scale.CurEsc.ToString());
                comboEsc.SelectedIndex = comboEsc.Items.IndexOf(c);
                var d = comboEsc2.Items.OfType<ComboBoxItem>().FirstOrDefault(x => x.Content.ToString() == Scale.E2.ToString());
                comboEsc2.SelectedIndex = comboEsc2.Items.IndexOf(d);

                Scale.SendCommand("\u0002" + "00" + "FFE10110000" + '\u0003' + "\r\n");
                ShowMessage("Calibration settings restored from file:", fileName);

            }
            catch
            {
                Scale.SendCommand("\u0002" + "00" + "FFE10110000" + '\u0003' + "\r\n");
                ShowMessage("Error reading file:", fileName);
            }
        }

        /// <summary>
        /// Writes the adjustment values as "label;value" lines in the fixed order that
        /// RestoreAdjust_Click reads by position. Reordering or inserting lines here breaks
        /// restoring. File.CreateText overwrites any earlier file for the same serial number.
        /// </summary>
        private void SaveAdjust_Click(object sender, RoutedEventArgs e)
        {
            string fileName = AppPath + "\\" + Scale.SerialNumber + ".adj";
            using (System.IO.StreamWriter file = System.IO.File.CreateText(fileName))
            {
                file.Write("W_UnitCode" + ';');
                file.Write(Scale.W_UnitCode.ToString() + "\r\n");

                file.Write("Decimal places" + ';');
                file.Write(Scale.DecimalPlaces.ToString() + "\r\n");

                file.Write("RangeModeCode" + ';');
                file.Write(Scale.RangeModeCode.ToString() + "\r\n");

                file.Write("Max1" + ';');
                file.Write(Scale.CurMax.ToString() + "\r\n");

                file.Write("e1" + ';');
                file.Write(Scale.CurEsc.ToString() + "\r\n");

                file.Write("Max2" + ';');
                file.Write(Scale.Max2.ToString() + "\r\n");

                file.Write("e2" + ';');
                file.Write(Scale.E2.ToString() + "\r\n");

                file.Write("InitZero" + ';');
                file.Write(Scale.InitZero.ToString() + "\r\n");

                file.Write("SlopeFactor" + ';');
                file.Write(Scale.SlopeFactor.ToString() + "\r\n");

                file.Write("GEO Adjust" + ';');
                file.Write(Scale.Geo_Adjust.ToString() + "\r\n");

                file.Write("GEO Local" + ';');
                file.Write(Scale.Geo_Local.ToString() + "\r\n");


            }

            ShowMessage("Calibration settings saved as file:", fileName);
        }

        /// <summary>
        /// Takes the current converter counts as the new initial zero. AdcCts is read before the
        /// opening command is sent, so the stored value is the reading from before the exchange.
        /// </summary>
        private void AdjustZero_Click(object sender, RoutedEventArgs e)
        {
            long adcCts = Scale.AdcCts;
            Scale.SendCommand("\u0002" + "00" + "FFE10100000" + '\u0003' + "\r\n");
            Scale.InitZero = adcCts;
            Scale.SendCommand("\u0002" + "00" + "FFE10110000" + '\u0003' + "\r\n");

            // The ratio of zero counts to MaxCounts is checked after the zero has been stored, so
            // a warning does not undo it. For example, 5000 of 1000000 gives 0.005, which triggers
            // the too-low message. A ratio of 0.4 warns only when CurMax is below 6.
            double iz = (double)Scale.InitZero / Scale.MaxCounts;
            if (iz < 0.01) { ShowMessage("!!!", "Initial zero A/D converter counts are too low. Check load cells signal."); return; }
            if (iz > 0.3 && Scale.CurMax < 6) { ShowMessage("!!!", "Initial zero A/D converter counts are too high. Check load cells signal."); return; }
        }

        /// <summary>
        /// Sends one framed command over the active transport, blocks the UI thread for 5 seconds,
        /// and then reconnects through Connect_Click.
        /// </summary>
        private void ResetScale_Click(object sender, RoutedEventArgs e)
        {
            if (Scale.Udp == true)
            {
                Scale.SendCommand("\u0002" + "00" + "FFE99990000" + '\u0003' + "\r\n");
            }
            else
            {
                Scale.ComPort.Write("\u0002" + "00" + "FFE99990000" + '\u0003' + "\r\n");
            }
            System.Threading.Thread.Sleep(5000);
            Connect_Click(this, e);
        }

        /// <summary>
        /// Does the same exchange as ResetScale_Click: the same command, the same 5-second blocking
        /// wait and the same reconnect.
        /// </summary>
        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            if (Scale.Udp == true)
            {
                Scale.SendCommand("\u0002" + "00" + "FFE99990000" + '\u0003' + "\r\n");
            }
            else
            {
                Scale.ComPort.Write("\u0002" + "00" + "FFE99990000" + '\u0003' + "\r\n");
            }
            System.Threading.Thread.Sleep(5000);
            Connect_Click(this, e);

        }

        /// <summary>
        /// The esc table maps the combo index to the interval value. When CurEsc reads back equal
        /// to its old value, the combo is reselected to the item showing CurEsc so that the display
        /// matches the scale.
        /// </summary>
        private void ComboEsc_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int e1 = Scale.CurEsc;
            if (comboEsc.SelectedIndex < 0) { return; }
            Scale.CurEsc = esc[comboEsc.SelectedIndex];
            if (Scale.CurEsc == e1)
            {
                var c = comboEsc.Items.OfType<ComboBoxItem>().FirstOrDefault(x => x.Content.ToString() == Scale.CurEsc.ToString());
                comboEsc.SelectedIndex = comboEsc.Items.IndexOf(c);
            }
        }

        /// <summary>
        /// Same pattern as ComboEsc_SelectionChanged, applied to the second-range interval E2.
        /// </summary>
        private void ComboEsc2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int e2 = Scale.E2;
            if (comboEsc2.SelectedIndex < 0) { return; }
            Scale.E2 = esc[comboEsc2.SelectedIndex];
            if (Scale.E2 == e2)
            {
                var c = comboEsc2.Items.OfType<ComboBoxItem>().FirstOrDefault(x => x.Content.ToString() == Scale.E2.ToString());
                comboEsc2.SelectedIndex = comboEsc2.Items.IndexOf(c);
            }
        }

        private void ComboUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int w1 = Scale.W_UnitCode;
            if (comboUnit.SelectedIndex < 0) { return; }
            // The combo index is stored as a 1-based unit code, so index 0 becomes W_UnitCode 1.
            Scale.W_UnitCode = comboUnit.SelectedIndex+1;
            if (Scale.W_UnitCode == w1 +1) { comboUnit.SelectedIndex = Scale.W_UnitCode -1; }
        }

        private void ComboRange_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int rm1 = Scale.RangeModeCode;
            if (comboRange.SelectedIndex < 0) { return; }
            // Returns early when the mode is unchanged. Only a real change toggles the
            // second-range controls.
            Scale.RangeModeCode = comboRange.SelectedIndex;
            if (Scale.RangeModeCode == rm1)
            {
                comboRange.SelectedIndex = rm1;
                return;
            }
            if (Scale.RangeModeCode == 0)
            {
                lblR1.Visibility = System.Windows.Visibility.Hidden;
                lblR2.Visibility = System.Windows.Visibility.Hidden;
                txtMax2.Visibility = System.Windows.Visibility.Hidden;
                comboEsc2.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                lblR1.Visibility = System.Windows.Visibility.Visible;
                lblR2.Visibility = System.Windows.Visibility.Visible;
                txtMax2.Visibility = System.Windows.Visibility.Visible;
                comboEsc2.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void ComboBaud_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (comboBaud.SelectedIndex < 0) { return; }

            // The combo index is stored as BaudRateCode directly, with no lookup table.
            Scale.BaudRateCode = comboBaud.SelectedIndex;

        }



        /// <summary>
        /// Captures linearity point 1 as the pair (raw W_Brut, entered corrected value) in
        /// Lin00/Lin01. Sw_Lin is held at "0" while the prompt is open and restored on every exit
        /// path. Cancel, text that does not parse, or a value of zero or less leave all points
        /// unchanged.
        /// </summary>
        private async void Lin0_Click(object sender, RoutedEventArgs e)
        {
            string inputWeight = "";
            string old_lin = Scale.Sw_Lin;

            Scale.Sw_Lin = "0";

            inputWeight = await this.ShowInputAsync("Enter the corrected value:", "POINT 1");
            if (inputWeight == null) { Scale.Sw_Lin = old_lin; return; } //Dialog cancel

            double calWeight;
            if (Double.TryParse(inputWeight, out calWeight))
            {
                if (calWeight > 0)
                {
                    Scale.Lin00 = Scale.W_Brut;
                    Scale.Lin01 = calWeight;
                }
                else
                {
                    Scale.Sw_Lin = old_lin;
                    return;
                }
            }
            else
            {
                Scale.Sw_Lin = old_lin;
                return;
            }

            double x = 0, y = 0;

            // Three compare-and-swap steps, on pairs 0–1, then 1–2, then 0–1 again, sort any three
            // points by raw reading and move each corrected value with its reading. For example,
            // raw readings 500, 300, 800 become 300, 500, 800.
            if (Scale.Lin00 > Scale.Lin10)
            {
                x = Scale.Lin00; y = Scale.Lin01;
                Scale.Lin00 = Scale.Lin10; Scale.Lin01 = Scale.Lin11;
                Scale.Lin10 = x; Scale.Lin11 = y;
            }

            if (Scale.Lin10 > Scale.Lin20)
            {
                x = Scale.Lin10; y = Scale.Lin11;
                Scale.Lin10 = Scale.Lin20; Scale.Lin11 = Scale.Lin21;
                Scale.Lin20 = x; Scale.Lin21 = y;
            }

            if (Scale.Lin00 > Scale.Lin10)
            {
                x = Scale.Lin00; y = Scale.Lin01;
                Scale.Lin00 = Scale.Lin10; Scale.Lin01 = Scale.Lin11;
                Scale.Lin10 = x; Scale.Lin11 = y;
            }

            Scale.Sw_Lin = old_lin;
        }

        /// <summary>
        /// Captures linearity point 2 into Lin10/Lin11, following the same Sw_Lin hold-and-restore
        /// pattern as Lin0_Click.
        /// </summary>
        private async void Lin1_Click(object sender, RoutedEventArgs e)
        {
            string inputWeight = "";
            string old_lin = Scale.Sw_Lin;

            Scale.Sw_Lin = "0";

            inputWeight = await this.ShowInputAsync("Enter the corrected value:", "POINT 2");
            if (inputWeight == null) { Scale.Sw_Lin = old_lin; return; } //Dialog cancel

            double calWeight;
            if (Double.TryParse(inputWeight, out calWeight))
            {
                // Point 2 must read above Lin00, the raw reading of point 1.
                if (calWeight > 0 && Scale.W_Brut > Scale.Lin00)
                {
                    Scale.Lin10 = Scale.W_Brut;
                    Scale.Lin11 = calWeight;
                }
                else
                {
                    Scale.Sw_Lin = old_lin;
                    return;
                }
            }
            else
            {
                Scale.Sw_Lin = old_lin;
                return;
            }

            // Same three-step sort as in Lin0_Click. This keeps Lin00 ≤ Lin10 ≤ Lin20 after the
            // new point is stored.
            double x=0, y=0;

            if (Scale.Lin00 > Scale.Lin10)
            {
                x = Scale.Lin00; y = Scale.Lin01;
                Scale.Lin00 = Scale.Lin10 ; Scale.Lin01 = Scale.Lin11;
                Scale.Lin10 = x; Scale.Lin11 = y;
            }

            if (Scale.Lin10 > Scale.Lin20)
            {
                x = Scale.Lin10; y = Scale.Lin11;
                Scale.Lin10 = Scale.Lin20; Scale.Lin11 = Scale.Lin21;
                Scale.Lin20 = x; Scale.Lin21 = y;
            }

            if (Scale.Lin00 > Scale.Lin10)
            {
                x = Scale.Lin00; y = Scale.Lin01;
                Scale.Lin00 = Scale.Lin10; Scale.Lin01 = Scale.Lin11;
                Scale.Lin10 = x; Scale.Lin11 = y;
            } 

            Scale.Sw_Lin = old_lin;

        }

        /// <summary>
        /// Captures linearity point 3 into Lin20/Lin21, following the same pattern and the same
        /// rejection rules as the other two points.
        /// </summary>
        private async void Lin2_Click(object sender, RoutedEventArgs e)
        {
            string inputWeight = "";
            string old_lin = Scale.Sw_Lin;

            Scale.Sw_Lin = "0";

            inputWeight = await this.ShowInputAsync("Enter the corrected value:", "POINT 3");
            if (inputWeight == null) { Scale.Sw_Lin = old_lin; return; } //Dialog cancel

            double calWeight;
            if (Double.TryParse(inputWeight, out calWeight))
            {
                // Point 3 is compared against Lin10, the raw reading of point 2.
                if (calWeight > 0 && Scale.W_Brut > Scale.Lin10)
                {
                    Scale.Lin20 = Scale.W_Brut;
                    Scale.Lin21 = calWeight;
                }
                else
                {
                    Scale.Sw_Lin = old_lin;
                    return;
                }
            }
            else
            {
                Scale.Sw_Lin = old_lin;
                return;
            }

            // Same three-step sort of the linearity points by raw reading.
            double x = 0, y = 0;

            if (Scale.Lin00 > Scale.Lin10)
            {
                x = Scale.Lin00; y = Scale.Lin01;
                Scale.Lin00 = Scale.Lin10; Scale.Lin01 = Scale.Lin11;
                Scale.Lin10 = x; Scale.Lin11 = y;
            }

            if (Scale.Lin10 > Scale.Lin20)
            {
                x = Scale.Lin10; y = Scale.Lin11;
                Scale.Lin10 = Scale.Lin20; Scale.Lin11 = Scale.Lin21;
                Scale.Lin20 = x; Scale.Lin21 = y;
            }

            if (Scale.Lin00 > Scale.Lin10)
            {
                x = Scale.Lin00; y = Scale.Lin01;
                Scale.Lin00 = Scale.Lin10; Scale.Lin01 = Scale.Lin11;
                Scale.Lin10 = x; Scale.Lin11 = y;
            }

            Scale.Sw_Lin = old_lin;
        }

        /// <summary>
        /// The numeric keypad '+' key runs the print command from anywhere in the window except a
        /// TextBox. The check compares the type name exactly, so controls derived from TextBox
        /// under another name are not excluded.
        /// </summary>
        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Source.GetType().Name == "TextBox") { return; }

            if (e.Key == Key.Add) { Print_command_Click(this, e); }

        }
    }
}
