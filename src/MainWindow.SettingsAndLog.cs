/*
 * Handles the settings tab and the weighing log of the main window. OnLockChanged enables or hides
 * the settings controls according to LockUserSettings and LockFactorySettings, and Unlock_Click
 * sets those two flags from a PIN dialog. Most property setters copy their value into
 * Properties.Settings.Default and save it at once, and some of them also raise PropertyChanged for
 * bindings. AppendNewRecord builds a WeighingRecord from the live scale readings and adds it to a
 * capped in-memory list. It then appends the record as a semicolon-separated line to the CSV at
 * LogFilePath, with CreateLog writing the header row first if the file is missing. Finally it
 * flashes the log button through a one-shot timer.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Net.Sockets;
using System.IO.Compression;
using Timer = System.Timers.Timer;
using System.Runtime.CompilerServices;

namespace PC_ALTADOR
{
    public partial class MainWindow : MetroWindow, INotifyPropertyChanged
    {
        #region activation controls du menu settings

        /// <summary>
        /// Applies the two lock flags to the settings controls. When locked, every editable control
        /// is disabled and the factory-only fields are hidden. When unlocked, user fields are
        /// enabled, metrology fields are enabled only if the seal switch allows it, and factory
        /// fields are shown only when LockFactorySettings is also false.
        /// </summary>
        private void OnLockChanged()
        {
            if (LockUserSettings)
            {
                // Loads the first of the two lock icon images, and the unlocked branch loads the
                // other one, so the icon always shows the current state.
                lockicon.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/PIC\\picto-sydano-altador-001G.png", UriKind.Relative));
                txtSerial.IsEnabled = false;              //  id type YY        (g8y4d001-xxxx)  ********** NE PAS DE MODIFIER*********

                txtName.IsEnabled = false;                //SCALE NAME

                txtId.IsEnabled = false;                  //SCALE ID

                InitZero_sw.IsEnabled = false;            //SCALE SEALSWITCH INIT ZERO (SlnSetZero)

                IZSR_Ud.IsEnabled = false;                //SCALE INIT ZERO RANGE  (SiniZeroRg)

                ZeroTracking_sw.IsEnabled = false;        //SCALE SEALSWITCH TARE TRACKING*      (SautoTareSw)

                ZeroTracking_Ud.IsEnabled = false;        // SCALE AUTO TARE RANGE         (SautoTareRg)

                txtEstRange.IsEnabled = false;            //SCALE EST RANGE  (SCapa)

                txtRate.IsEnabled = false;                //REFRESH RATE   (SAdFlt)

                txtAPSSID.IsEnabled = false;              //WIFI SSID connected to ALTADOR access point

                txtAPPSW.IsEnabled = false;               // WIFI PASSWORD connected to ALTADOR access point

                txtAPIP.IsEnabled = false;                //  IP address from acces point


                txtTCP.IsEnabled = false;                 //TCPListEN PORT     (SntIPpr & SntIPps)

                txtUDPR.IsEnabled = false;                //NET UDP remote PORT

                txtUDPL.IsEnabled = false;                //NET UDP local PORT

                SaveSettingsAP.IsEnabled = false;         //COMMIT WIFI AP settings

                W_AP_sw.IsEnabled = false;                 //OPEN WIFI AP (SetWifiAP)

                txtSTASSID.IsEnabled = false;             //SCALE SSID

                txtSTAPSW.IsEnabled = false;              // SCALE PASSWORD (AT+PSK=)

                txtSTAIP.IsEnabled = false;               //ALTADOR IP address WLAN (SlocalIP)

                txtSTAGateway.IsEnabled = false;          // ALTADOR IP gateway WLAN (SntIPgtw)

                txtSTAMask.IsEnabled = false;             //ALTADOR IP mask WLAN    (SntMaxk)

                STADHCP_sw.IsEnabled = false;             //ALTADOR DHCP (SstaticIP)

                SaveSettings.IsEnabled = false;           //COMMIT WIFI STA settings


                txtIP.IsEnabled = false;                  //ETHERNET IP address

                txtMask.IsEnabled = false;                //ETHERNET IP MASK

                txtGateway.IsEnabled = false;             // EHERNET IP GATEWAY

                DHCP_sw.IsEnabled = false;                //ETHERNET DHCP

                SaveNetSettings.IsEnabled = false;        // COMMIT ETHERNET SETTINGS



                txtNetUDPRS.IsEnabled = false;            //  NET UPD remote port (NET module)

                txtNetUDPLS.IsEnabled = false;            //NET UDP local port (NET module)

                txtAPN.IsEnabled = false;                 // MOBILE NETWORK PROVIDER APN

                txtSRV.IsEnabled = false;                 // NETAT+IOBSRV SERVER IP

                txtURL.IsEnabled = false;                 // NET  URL TO SEND DATA

                comboUnit.IsEnabled = false;              // UNIT <SUNITNM> (g kg oz lb t)

                txtDec.IsEnabled = false;                 //DIGITS AFTER DECIMAL POINT IN DISPLAY     (not used)
     

                txtMax.IsEnabled = false;                 // ESC MAX V1    (SEscMaxV1)                         *****  (not used)    ****
                comboEsc.IsEnabled = false;               // ESC1   (NONE 5D 10D 20D 50D)     (not used)

                txtMax2.IsEnabled = false;                // ESC MAX V2    (SEscMaxV2)           (not used)
                comboEsc2.IsEnabled = false;              // ESC2    (NONE 5D 10D 20D 50D)     (not used)


                Negative_sw.IsEnabled = false;            //  ALLOW NEGATIVE VALUES   (SUnderZr)

                comboRange.IsEnabled = false;             // RANGE 1,2,3, 3D         (Snum)

                SPAN_sw.IsEnabled = false;                 //SPAN CHECK  (SspanCheck)

                txtInitZero.IsEnabled = false;            // (on/off)

                txtSlope.IsEnabled = false;               // (my/d)

                AdjustSpan.IsEnabled = false;             // INITIATE SPAN ADJUSTMENT

                AdjustZero.IsEnabled = false;             //INITIATE ZERO ADJUSTMENT

                ResetScale.IsEnabled = false;             // RESET SCALE (on/off)

                PrintAdjLabel.IsEnabled = false;           

                PostalCode.IsEnabled = false;             // obsolete ( see confluence M6) 

                RestoreSettings.IsEnabled = false;        //>>>RESTORE ARE HIDDEN BY SYSTEM,     IF LOCKFACTORY SETTINGS IS OFF

                Adjust_UD.IsEnabled = false;              //ENABLE ADJUSTMENT FOR OUT OF RANGE WEIGHT (SGeoADJ) 

                txtgeoadj.IsEnabled = false;              // (SGeoADJ) CALCULATED ADJUSTMENT = (GEOLOC*SEaM*LocalG)/1000

                txtgeoloc.IsEnabled = false;              // (SGeoLoc)  DYNAMOMETER FORCE
                
                SaveAdjust.IsEnabled = false;             // COMMIT TECHNICAL ADJUSTMENT

                RestoreAdjust.IsEnabled = false;           // RESTORE ADJUSTMENT TO DEFAULT    // WHICH ARE THE DEFAUT ADJUSTMENT

                txtVinMin.IsEnabled = false;              // POWER ALARM TAB
                txtVinMax.IsEnabled = false;              //
                txtVoutMin.IsEnabled = false;
                txtVoutMax.IsEnabled = false;             //

                TempComp_sw.IsEnabled = false;

                SPS_sw.IsEnabled = false;

                SPAN_sw.IsEnabled = false;

                BullMode_sw.IsEnabled = false;


                txtSerial.IsEnabled = false;              //id type YY          (g8y4d001-xxxx)  ********** NE PAS DE MODIFIER*********


                RestoreSettings.IsEnabled = false;        // RESTORE ALL SETTINGS TO DEFAULT      //>>>RESTORE ARE HIDDEN BY SYSTEM,     IF LOCKFACTORY SETTINGS IS OFF

                // From here on, the factory-only items are hidden rather than just disabled, so a
                // locked screen does not show scanner, printer, path, hash or internal version
                // fields at all.
                lblScanPort.Visibility = System.Windows.Visibility.Hidden;

                txtScanPort.Visibility = System.Windows.Visibility.Hidden;

                lblPrinterName.Visibility = System.Windows.Visibility.Hidden;

                txtPrinterName.Visibility = System.Windows.Visibility.Hidden;

                lblDC_Path.Visibility = System.Windows.Visibility.Hidden;

                txtDC_Path.Visibility = System.Windows.Visibility.Hidden;

                DC_Browser.Visibility = System.Windows.Visibility.Hidden;

                Program_Hash.Visibility = System.Windows.Visibility.Hidden;

                pHash.Visibility = System.Windows.Visibility.Hidden;

                RestoreSettings.Visibility = System.Windows.Visibility.Hidden;
                PrintAdjLabel.Visibility = System.Windows.Visibility.Hidden;
                PostalCode.Visibility = System.Windows.Visibility.Hidden;

                // Hiding a tab does not change the selection, so a selected Power Alarm tab would
                // stay open with its header gone; the selection is moved to ScaleDefTab to avoid
                // that.
                PowerAlarmTab.Visibility = System.Windows.Visibility.Hidden;
                if (PowerAlarmTab.IsSelected)
                {
                    ScaleDefTab.IsSelected = true;
                }

                txtHash.Visibility = System.Windows.Visibility.Hidden;

                lblHash.Visibility = System.Windows.Visibility.Hidden;

                IntVersion.Visibility = System.Windows.Visibility.Hidden;

                txtVersionInternal.Visibility = System.Windows.Visibility.Hidden;


                // The linearization switch and its three point pairs are locked along with the
                // rest, and the unlocked branch enables them again only inside the seal switch
                // check.
                Lin_sw.IsEnabled = false;
                Lin0.IsEnabled = false;
                txt_lin00.IsEnabled = false;
                txt_lin01.IsEnabled = false;

                Lin1.IsEnabled = false;
                txt_lin10.IsEnabled = false;
                txt_lin11.IsEnabled = false;

                Lin2.IsEnabled = false;
                txt_lin20.IsEnabled = false;
                txt_lin21.IsEnabled = false;

            }
            else
            {
                // Unlocked branch, reached with either PIN. Factory-level controls are handled
                // further down by LockFactorySettings.
                lockicon.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/PIC\\picto-sydano-altador-002G.png", UriKind.Relative));

                txtName.IsEnabled = true;                   //SCALE NAME

                txtId.IsEnabled = true;                     //SCALE ID

                // Metrology fields (zero, tracking, range, unit, span, geo adjustment,
                // linearization) become editable only while Scale.SealSwitchState is the string
                // "0". For any other value, including "1", they keep the disabled state set by the
                // last lock, so a sealed scale stays read-only even after a correct PIN.
                if(Scale.SealSwitchState== "0") { //capteur
                    InitZero_sw.IsEnabled = true;            //SCALE SEALSWITCH INIT ZERO (SlnSetZero)

                    IZSR_Ud.IsEnabled = true;                //SCALE INIT ZERO RANGE  (SiniZeroRg)

                    ZeroTracking_sw.IsEnabled = true;        //SCALE SEALSWITCH TARE TRACKING*      (SautoTareSw)

                    ZeroTracking_Ud.IsEnabled = true;        // SCALE AUTO TARE RANGE         (SautoTareRg)

                    txtEstRange.IsEnabled = true;            //SCALE EST RANGE  (SCapa)

                    comboUnit.IsEnabled = true;              // UNIT <SUNITNM> (g kg oz lb t)

                    txtDec.IsEnabled = true;                 //DIGITS AFTER DECIMAL POINT IN DISPLAY     (not used)
                    
                    txtMax.IsEnabled = true;                 // ESC MAX V1    (SEscMaxV1)                         *****  (not used)    ****
                    comboEsc.IsEnabled = true;               // ESC1   (NONE 5D 10D 20D 50D)     (not used)

                    txtMax2.IsEnabled = true;                // ESC MAX V2    (SEscMaxV2)           (not used)
                    comboEsc2.IsEnabled = true;              // ESC2    (NONE 5D 10D 20D 50D)     (not used)

                    Negative_sw.IsEnabled = true;            //  ALLOW NEGATIVE VALUES   (SUnderZr)

                    comboRange.IsEnabled = true;             // RANGE 1,2,3, 3D         (Snum)

                    SPAN_sw.IsEnabled = true;                 //SPAN CHECK  (SspanCheck)

                    txtInitZero.IsEnabled = true;            // (on/off)

                    txtSlope.IsEnabled = true;               // (my/d)

                    AdjustSpan.IsEnabled = true;             // INITIATE SPAN ADJUSTMENT

                    AdjustZero.IsEnabled = true;             //INITIATE ZERO ADJUSTMENT

                    Adjust_UD.IsEnabled = true;              //ENABLE ADJUSTMENT FOR OUT OF RANGE WEIGHT (SGeoADJ) 

                    txtgeoadj.IsEnabled = true;              // (SGeoADJ) CALCULATED ADJUSTMENT = (GEOLOC*SEaM*LocalG)/1000

                    txtgeoloc.IsEnabled = true;              // (SGeoLoc)  DYNAMOMETER FORCE

                    Lin_sw.IsEnabled = true;
                    Lin0.IsEnabled = true;
                    txt_lin00.IsEnabled = true;
                    txt_lin01.IsEnabled = true;

                    Lin1.IsEnabled = true;
                    txt_lin10.IsEnabled = true;
                    txt_lin11.IsEnabled = true;

                    Lin2.IsEnabled = true;
                    txt_lin20.IsEnabled = true;
                    txt_lin21.IsEnabled = true;
                }


                // Refresh rate and all network settings are enabled in every unlocked state,
                // whatever the seal switch reads.
                txtRate.IsEnabled = true;                 //REFRESH RATE   (SAdFlt)

                txtAPSSID.IsEnabled = true;               //WIFI SSID connected to ALTADOR access point

                txtAPPSW.IsEnabled = true;                // WIFI PASSWORD connected to ALTADOR access point

                txtAPIP.IsEnabled = true;                 //  IP address from acces point


                txtTCP.IsEnabled = true;                 //TCP LISTEN PORT     (SntIPpr & SntIPps)

                txtUDPR.IsEnabled = true;                //LAN UDP remote PORT

                txtUDPL.IsEnabled = true;                //LAN UDP local PORT

                SaveSettingsAP.IsEnabled = true;         //COMMIT WIFI AP settings

                W_AP_sw.IsEnabled = true;                 //OPEN WIFI AP (SetWifiAP)

                txtSTASSID.IsEnabled = true;             //SCALE SSID

                txtSTAPSW.IsEnabled = true;              // SCALE PASSWORD (AT+PSK=)

                txtSTAIP.IsEnabled = true;               //ALTADOR IP address WLAN (SlocalIP)

                txtSTAGateway.IsEnabled = true;          // ALTADOR IP gateway WLAN (SntIPgtw)

                txtSTAMask.IsEnabled = true;             //ALTADOR IP mask WLAN    (SntMaxk)

                STADHCP_sw.IsEnabled = true;             //ALTADOR DHCP (SstaticIP)

                SaveSettings.IsEnabled = true;           //SAVE WIFI STA settings


                txtIP.IsEnabled = true;                  //ETHERNET IP address

                txtMask.IsEnabled = true;                //ETHERNET IP MASK

                txtGateway.IsEnabled = true;             // EHERNET IP GATEWAY

                DHCP_sw.IsEnabled = true;                //ETHERNET DHCP

                SaveNetSettings.IsEnabled = true;        // SAVE ETHERNET SETTINGS



                txtNetUDPRS.IsEnabled = true;            //  NET UDP remote port (NET module)

                txtNetUDPLS.IsEnabled = true;            //NET UDP local port (NET module)

                txtAPN.IsEnabled = true;                 // MOBILE NETWORK PROVIDER APN

                txtSRV.IsEnabled = true;                 // NETAT+IOBSRV SERVER IP

                txtURL.IsEnabled = true;                 // NET  URL TO SEND DATA



                // Reset, print, postal code and adjustment save and restore buttons are enabled
                // for both PIN levels, but PrintAdjLabel and PostalCode stay hidden unless the
                // factory branch below makes one of them visible.
                ResetScale.IsEnabled = true;             // RESET SCALE (on/off)

                PrintAdjLabel.IsEnabled = true;         
                
                PostalCode.IsEnabled = true;             // obsolete ( see confluence M6) 

                SaveAdjust.IsEnabled = true;             // SAVE TECHNICAL ADJUSTMENT

                RestoreAdjust.IsEnabled = true;          // RESTORE ADJUSTMENT TO DEFAULT    // WHICH ARE THE DEFAUT ADJUSTMENT

                // Factory PIN path: the serial number field and the restore button become
                // editable, and the factory-only fields are shown.
                if (!LockFactorySettings)
                {
                    txtSerial.IsEnabled = true;              // id type YY          (g8y4d001-xxxx)  ********** NE PAS DE MODIFIER*********

                    RestoreSettings.IsEnabled = true;        // RESTORE ALL SETTINGS TO DEFAULT      //>>>RESTORE ARE HIDDEN BY SYSTEM,     IF LOCKFACTORY SETTINGS IS OFF

                    lblScanPort.Visibility = System.Windows.Visibility.Visible;

                    txtScanPort.Visibility = System.Windows.Visibility.Visible;

                    lblPrinterName.Visibility = System.Windows.Visibility.Visible;

                    txtPrinterName.Visibility = System.Windows.Visibility.Visible;

                    lblDC_Path.Visibility = System.Windows.Visibility.Visible;

                    txtDC_Path.Visibility = System.Windows.Visibility.Visible;

                    DC_Browser.Visibility = System.Windows.Visibility.Visible;

                    Program_Hash.Visibility = System.Windows.Visibility.Visible;

                    pHash.Visibility = System.Windows.Visibility.Visible;

                    RestoreSettings.Visibility = System.Windows.Visibility.Visible;

                   
                    PowerAlarmTab.Visibility = System.Windows.Visibility.Visible;

                    // Exactly one of PostalCode and PrintAdjLabel is shown, chosen by the last
                    // character of SAP_Code. For example, a code ending in "M" shows PostalCode
                    // and hides PrintAdjLabel, a code ending in any other character does the
                    // opposite, and an empty code falls to the else branch and shows
                    // PrintAdjLabel. The length check keeps Substring from being called on an
                    // empty string.
                    if (SAP_Code.Length > 0)
                    {
                        if (SAP_Code.Substring(SAP_Code.Length - 1, 1) == "M")
                        {  // we are checking last chr of SAP_STD

                            PostalCode.Visibility = System.Windows.Visibility.Visible;
                            PrintAdjLabel.Visibility = System.Windows.Visibility.Hidden;
                        }
                        else
                        {
                            PrintAdjLabel.Visibility = System.Windows.Visibility.Visible;
                            PostalCode.Visibility = System.Windows.Visibility.Hidden;
                        }

                    }
                    else
                    {
                        PrintAdjLabel.Visibility = System.Windows.Visibility.Visible;
                        PostalCode.Visibility = System.Windows.Visibility.Hidden;
                    }


                    txtHash.Visibility = System.Windows.Visibility.Visible;

                    lblHash.Visibility = System.Windows.Visibility.Visible;

                    IntVersion.Visibility = System.Windows.Visibility.Visible;

                    txtVersionInternal.Visibility = System.Windows.Visibility.Visible;

                }
                else
                {
                    // User PIN path: the factory items stay hidden and disabled, which also undoes
                    // anything a previous factory unlock had shown.
                    txtSerial.IsEnabled = false;              // id type YY          (g8y4d001-xxxx)  ********** NE PAS DE MODIFIER*********

                    RestoreSettings.IsEnabled = false;        // hide restore button to avoid SN problem

                    lblScanPort.Visibility = System.Windows.Visibility.Hidden;

                    txtScanPort.Visibility = System.Windows.Visibility.Hidden;

                    lblPrinterName.Visibility = System.Windows.Visibility.Hidden;

                    txtPrinterName.Visibility = System.Windows.Visibility.Hidden;

                    lblDC_Path.Visibility = System.Windows.Visibility.Hidden;

                    txtDC_Path.Visibility = System.Windows.Visibility.Hidden;

                    DC_Browser.Visibility = System.Windows.Visibility.Hidden;

                    Program_Hash.Visibility = System.Windows.Visibility.Hidden;

                    pHash.Visibility = System.Windows.Visibility.Hidden;

                    RestoreSettings.Visibility = System.Windows.Visibility.Hidden;

                    PrintAdjLabel.Visibility = System.Windows.Visibility.Hidden;
                    PostalCode.Visibility = System.Windows.Visibility.Hidden;

                    PowerAlarmTab.Visibility = System.Windows.Visibility.Hidden;

                    txtHash.Visibility = System.Windows.Visibility.Hidden;

                    lblHash.Visibility = System.Windows.Visibility.Hidden;

                    IntVersion.Visibility = System.Windows.Visibility.Hidden;

                    txtVersionInternal.Visibility = System.Windows.Visibility.Hidden;

                }

                // Power alarm fields and the four switches are enabled for both PIN levels. With
                // the user PIN their tab is still hidden, so these fields can only be reached
                // after a factory unlock.
                txtVinMin.IsEnabled = true;
                txtVinMax.IsEnabled = true;
                txtVoutMin.IsEnabled = true;
                txtVoutMax.IsEnabled = true;

                TempComp_sw.IsEnabled = true;

                SPS_sw.IsEnabled = true;

                SPAN_sw.IsEnabled = true;

                BullMode_sw.IsEnabled = true;


            }
        }

        #endregion


        #region Settings Tab

        //UNLOCK USER SETTINGS BUTTON CLICK EVENT        
        private async void Unlock_Click(object sender, RoutedEventArgs e)
        {
            // The lock cannot be toggled while a scale selection is active or a scale is
            // connected, and the click then does nothing, with no message.
            if(SelScale.IsActive || Scale.ConnectState) { return; }
            // A click while unlocked relocks both levels without asking for a PIN.
            if (!LockUserSettings)
            {   //**************************   lock user locked items
                LockUserSettings = true;
                LockFactorySettings = true;

            }
            else
            {   //**************************   unlock user locked items
                // The user PIN unlocks user settings only. The factory PIN unlocks both levels.
                // Both are application settings, so each installation can set its own.
                // Any other input, including a cancelled dialog returning null, leaves both locks
                // unchanged without a message.
                var result = await this.ShowInputAsync("ENTER PIN TO UNLOCK SCALE SETTINGS", "PIN");
                // The PINs are tested in this order, so if UserPin and FactoryPin were set to the
                // same value, the second test would win and both levels would unlock.
                if (result == Properties.Settings.Default.UserPin)
                {
                    LockUserSettings = false;       // user pin, unlock only non factory settings
                    LockFactorySettings = true;     // user pin, don't unlock any calibration setting
                }
                if (result == Properties.Settings.Default.FactoryPin)             // >>>>>>*********pin for managing factory settings
                {
                    LockUserSettings = false;
                    LockFactorySettings = false;     // factory pin, unlock calibration settings
                }
            }
        }


        private string programHash;
        /// <summary>
        /// Raises PropertyChanged so the bound hash field updates. It is not written to the
        /// application settings.
        /// </summary>
        public string ProgramHash
        {
            get { return programHash; }
            set
            {
                programHash = value;
                OnPropertyChanged("ProgramHash");
            }
        }

        private string scannerPort;
        /// <summary>
        /// Like most setters below, it writes to Properties.Settings.Default and calls Save on
        /// every assignment. ScannerPort does not raise PropertyChanged, so a binding is not told
        /// when it is changed from code.
        /// </summary>
        public string ScannerPort
        {
            get { return scannerPort; }
            set
            {
                scannerPort = value;
                Properties.Settings.Default.ScannerPort = value;
                Properties.Settings.Default.Save();
            }
        }

        private string printerName;
        public string PrinterName
        {
            get { return printerName; }
            set
            {
                printerName = value;
                Properties.Settings.Default.PrinterName = value;
                Properties.Settings.Default.Save();
            }
        }


        /// <summary>
        /// Path chosen through DC_Browser_Click, persisted as DC_Path.
        /// </summary>
        public string DC_Path
        {
            get { return dC_Path; }
            set
            {
                dC_Path = value;
                Properties.Settings.Default.DC_Path = value;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Turning the option off also collapses the QR image and clears its source. Turning it on
        /// only stores the flag and does not show an image by itself.
        /// </summary>
        public bool Show_QRcode
        {
            get { return show_QRcode; }
            set
            {
                show_QRcode = value;
                Properties.Settings.Default.ShowQR = value;
                Properties.Settings.Default.Save();
                if (!value)
                {
                    QrImage.Visibility = System.Windows.Visibility.Collapsed;
                    QrCodeImage.Source = null;
                }
            }
        }

        public bool Sw_SendKeys
        {
            get { return sw_SendKeys; }
            set
            {
                sw_SendKeys = value;
                Properties.Settings.Default.SendKeys = value;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Maps the stored choice to the suffix string: 1 gives a carriage return, 2 a tab and 3 an
        /// empty string. Any other value, for example 0, is still saved, but suffix keeps whatever
        /// it held before.
        /// </summary>
        public int Rb_Suffix
        {
            get { return rb_Suffix; }
            set
            {
                rb_Suffix = value;
                Properties.Settings.Default.Suffix = value;
                Properties.Settings.Default.Save();
                switch (value)
                {
                    case 1:
                        suffix = "\r";
                        break;
                    case 2:
                        suffix = "\t";
                        break;
                    case 3:
                        suffix = "";
                        break;
                    default:
                        break;
                }
            }
        }


        /// <summary>
        /// The Explore_COM and Explore_NET flags are only persisted here, with no side effect in
        /// this setter.
        /// </summary>
        public bool Explore_COM
        {
            get { return explore_COM; }
            set
            {
                explore_COM = value;
                Properties.Settings.Default.ExploreCom = value;
                Properties.Settings.Default.Save();
            }
        }

        public bool Explore_NET
        {
            get { return explore_NET; }
            set
            {
                explore_NET = value;
                Properties.Settings.Default.ExploreNET = value;
                Properties.Settings.Default.Save();
            }
        }


        /// <summary>
        /// Remote and local UDP ports are saved as given, with no range check on the int value.
        /// </summary>
        public int Remote_UDP
        {
            get { return remote_UDP; }
            set
            {
                remote_UDP = value;
                Properties.Settings.Default.UDPremoteport = value;
                Properties.Settings.Default.Save();
            }
        }

        public int Local_UDP
        {
            get { return local_UDP; }
            set
            {
                local_UDP = value;
                Properties.Settings.Default.UDPlocalport = value;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Persisted under LogFileDefault. AppendNewRecord and BrowseFile_Click both read this
        /// path.
        /// </summary>
        public string LogFilePath
        {
            get { return logFilePath; }
            set
            {
                logFilePath = value;
                Properties.Settings.Default.LogFileDefault = value;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Unlike LogFilePath, this path is held in memory only and never saved to the settings.
        /// </summary>
        public string FactoryLogFilePath
        {
            get { return factoryLogFilePath; }
            set
            {
                factoryLogFilePath = value;
            }
        }

        public bool AutoLog
        {
            get { return autoLog; }
            set
            {
                autoLog = value;
                Properties.Settings.Default.Auto_Log = value;
                Properties.Settings.Default.Save();
                OnPropertyChanged("AutoLog");
            }
        }

        /// <summary>
        /// Besides saving and notifying, the new value is pushed to scale.StabilityTime, so the
        /// scale object sees a change without a restart.
        /// </summary>
        public double MinStabTime
        {
            get { return minStabTime; }
            set
            {
                minStabTime = value;
                Properties.Settings.Default.Min_Stab_Time = value;
                Properties.Settings.Default.Save();
                OnPropertyChanged("MinStabTime");
                scale.StabilityTime = minStabTime;
            }
        }


        //--------------------------------------------------------------


        public bool DataLogger
        {
            // Starting or stopping DataLoggerTimer follows the flag directly. The interval is
            // refreshed first, but only when timeLapse is at least 200 ms; otherwise the timer
            // keeps its previous interval.
            get { return dataLogger; }
            set
            {
                dataLogger = value;
                Properties.Settings.Default.Data_Logger = value;
                Properties.Settings.Default.Save();
                OnPropertyChanged("DataLogger");


                if (timeLapse >= 200)
                {
                    DataLoggerTimer.Interval = TimeSpan.FromMilliseconds(timeLapse);
                }
                if (dataLogger)
                {
                    DataLoggerTimer.Start();
                }
                else
                {
                    DataLoggerTimer.Stop();
                }

            }
        }

        public double TimeLapse
        {
            get { return timeLapse; }
            set
            {
                // Enforces a 200 ms floor: a value of 150 is stored as 200, while 750 is kept as
                // it is.
                if (value < 200)
                {
                    timeLapse = 200;
                }
                else
                {
                    timeLapse = value;
                }
                // Reads back through the property, so the timer gets the clamped value and not the
                // raw input.
                DataLoggerTimer.Interval = TimeSpan.FromMilliseconds(TimeLapse);

                // Column 0 of the weighing grid is rebuilt on every assignment, so the timestamp
                // precision follows the logging period.
                Binding myBinding = new Binding("Timestamp");


                // At a period of one second or more, seconds are enough, for example 1000 ms gives
                // the format HH:mm:ss. Below that, for example 500 ms, milliseconds are shown as
                // HH:mm:ss.fff, and the column is given a fixed width of 70.
                if (TimeLapse >= 1000)
                {
                    myBinding.StringFormat = "HH:mm:ss";
                    WeighingListGrid.Columns[0] = new GridViewColumn() { Header = "Timestamp", DisplayMemberBinding = myBinding };
                }
                else
                {
                    myBinding.StringFormat = "HH:mm:ss.fff";
                    WeighingListGrid.Columns[0] = new GridViewColumn() { Header = "Timestamp", DisplayMemberBinding = myBinding, Width = 70 };
                }

                Properties.Settings.Default.Time_Lapse = timeLapse;
                Properties.Settings.Default.Save();
                OnPropertyChanged("TimeLapse");
            }
        }

        //--------------------------------------------------------------

        public bool ForceUnload
        {
            get { return forceUnload; }
            set
            {
                forceUnload = value;
                Properties.Settings.Default.Force_Unload = value;
                Properties.Settings.Default.Save();
                OnPropertyChanged("ForceUnload");
            }
        }

        public double MinWeight
        {
            get { return minWeight; }
            set
            {
                minWeight = value;
                Properties.Settings.Default.Min_Weight = value;
                Properties.Settings.Default.Save();
                OnPropertyChanged("MinWeight");
            }
        }

        public bool SoundSw
        {
            get { return soundSw; }
            set
            {
                soundSw = value;
                Properties.Settings.Default.Sound_Sw = value;
                Properties.Settings.Default.Save();
                OnPropertyChanged("SoundSw");
            }
        }

        /// <summary>
        /// Stores the connection the application should use automatically. This only happens while
        /// offline. A serial port saves its name and baud rate, UDP saves the endpoint address and
        /// ports, and no port at all, or an active connection, clears every auto-connect value.
        /// </summary>
        private void SaveCurrentConnection_Click(object sender, RoutedEventArgs e)  // save vlues in settings
        {
            if (!Scale.ConnectState) //if we are off line
            {
                // With Udp false, the serial branch is chosen, and it still resets everything when
                // no ComPort object exists.
                if (!Scale.Udp)
                {
                    if (Scale.ComPort != null)
                    {
                        Properties.Settings.Default.AutoCom = Scale.ComPort.PortName;
                        Properties.Settings.Default.AutoBaudRate = Scale.ComPort.BaudRate;
                        Properties.Settings.Default.AutoIP = "";
                        Properties.Settings.Default.AutoIPremote = 0;
                        Properties.Settings.Default.AutoIPlocal = 0;

                        // The message reports the saved serial link with fixed framing text
                        // (n,8,1). Only the port name and baud rate are actually stored.
                        string msg = "Serial cable to " + Scale.ComPort.PortName + "," + Scale.ComPort.BaudRate + ",n,8,1";

                        ShowMessage("Default connection settings saved", msg);
                    }
                    else
                    {
                        Properties.Settings.Default.AutoCom = "";
                        Properties.Settings.Default.AutoBaudRate = 0;
                        Properties.Settings.Default.AutoIP = "";
                        Properties.Settings.Default.AutoIPremote = 0;
                        Properties.Settings.Default.AutoIPlocal = 0;
                       
                        string msg = "Default connection settings has been reset";

                        ShowMessage("", msg);
                    }
                }
                else
                {
                    Properties.Settings.Default.AutoCom = "";
                    Properties.Settings.Default.AutoBaudRate = 0;
                    // The remote endpoint is the scale side and UdpRecPort is the PC side,
                    // matching the labels in the message below.
                    Properties.Settings.Default.AutoIP = Scale.UdpSendEndpoint.Address.ToString();
                    Properties.Settings.Default.AutoIPremote = Scale.UdpSendEndpoint.Port;
                    Properties.Settings.Default.AutoIPlocal = Scale.UdpRecPort;

                    string msg = "Ethernet to IP address" + Scale.UdpSendEndpoint.Address.ToString() + "\r\nUDP remote port (ALTADOR side) " + Scale.UdpSendEndpoint.Port.ToString() + "\r\nUDP local port (PC side)     " + Scale.UdpRecPort.ToString();

                    
                    ShowMessage("Default connection settings saved", msg);

                }
            }
            else
            {
                // Pressing save while connected resets the defaults instead of storing the live
                // connection.
                Properties.Settings.Default.AutoCom = "";
                Properties.Settings.Default.AutoBaudRate = 0;
                Properties.Settings.Default.AutoIP = "";
                Properties.Settings.Default.AutoIPremote = 0;
                Properties.Settings.Default.AutoIPlocal = 0;

                string msg = "Default connection settings has been reset";

                ShowMessage("", msg);

            }

            // A single Save call at the end covers all three branches.
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// async void, so callers cannot await it. The dialog is shown and the caller continues at
        /// once, which is why the save above runs before the user dismisses the message.
        /// </summary>
        public async void ShowMessage(string title, string msg)
        {
            await this.ShowMessageAsync(title, msg);
        }


        private void Program_Hash_Click(object sender, RoutedEventArgs e)
        {
            // The hash is sent to the scale only when a serial port or UDP endpoint exists.
            // Otherwise the click does nothing.
            if (Scale.ComPort != null || Scale.UdpSendEndpoint != null)
            {
                Scale.Hash = ProgramHash;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigns and raises PropertyChanged only when the value really changes. Object.Equals
        /// also handles nulls. The return value tells the caller whether anything changed.
        /// CallerMemberName fills in the calling property's name, so setters pass only the field
        /// and the value.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T newValue, [CallerMemberName] string propertyName = null)
        {
            if (!Equals(field, newValue))
            {
                field = newValue;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                return true;
            }

            return false;
        }


        /// <summary>
        /// Uses SetProperty, so assigning the same value again raises no notification, unlike the
        /// explicit OnPropertyChanged setters above.
        /// </summary>
        public double WhiteOutVisibility
        {
            get { return whiteOutVisibility; }
            set { SetProperty(ref whiteOutVisibility, value); }
        }


        #endregion

        #region DATALOGGER

        #region app path and files functions tools
        /// <summary>
        /// Returns the GRAM folder under the user's Documents folder and creates it on first
        /// access, so every read can touch the file system.
        /// </summary>
        private string AppPath
        {
            get
            {
                string result = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (!Directory.Exists(result + "\\GRAM"))
                {
                    Directory.CreateDirectory(result + "\\GRAM");

                }
                result = result + "\\GRAM";

                return result;
            }
        }

        /// <summary>
        /// CheckFileExists is false, so the user can type a new file name. A new file then gets the
        /// header row at once through CreateLog, while an existing file is left as it is.
        /// </summary>
        private void BrowseFile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog
            {
                FileName = LogFilePath,
                Filter = "CSV files (.csv)|*.csv",
                DefaultExt = "csv",
                AddExtension = true,
                InitialDirectory = Path.GetDirectoryName(LogFilePath),
                CheckFileExists = false
            };
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                LogFilePath = dlg.FileName;
                txtLogFile.Text = LogFilePath;
                if (!File.Exists(dlg.FileName))
                    CreateLog(dlg.FileName);
            }
        }


        /// <summary>
        /// Accepts any file type and stores the full path. Cancelling the dialog leaves DC_Path
        /// unchanged.
        /// </summary>
        private void DC_Browser_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                DC_Path = dlg.FileName;
                txtDC_Path.Text = DC_Path;
            }
        }



        /// <summary>
        /// Turns a semicolon-separated file into a list of PlatformModel, one per line.
        /// </summary>
        public IEnumerable<PlatformModel> ReadCSV(string fileName)
        {
            try
            {
                // The extension is always forced to .csv. Every line, the header included, becomes
                // a PlatformModel, and each line needs at least 16 ';'-separated fields. The list
                // is built here, so a short line ends in the catch below.
                return (from line in File.ReadAllLines(Path.ChangeExtension(fileName, ".csv"))
                        let columns = line.Split(';')
                        select new PlatformModel(columns[0], columns[1], columns[2], columns[3], columns[4], columns[5], columns[6], columns[7], columns[8], columns[9],
                        columns[10], columns[11], columns[12], columns[13], columns[14], columns[15])).ToList();
            }
            catch 
            {
                // Any failure, such as a missing file, an access error or a line with fewer than
                // 16 fields, gives null rather than an empty list, so callers must check for null.
                return null;
            }
        }
        #endregion

        #region methods
        /// <summary>
        /// Writes the 17-column header that AppendNewRecord's rows follow. File.AppendText creates
        /// the file if needed. Three of the headers come from the Field_n_Lbl labels current at
        /// creation time, and each field, the last included, ends with a semicolon.
        /// </summary>
        private void CreateLog(string filename)
        {
            using (StreamWriter sw = File.AppendText(filename))
            {
                sw.Write("Timestamp;");
                sw.Write("Date;");
                sw.Write("Time;");
                sw.Write("MachineName;");
                sw.Write("UserName;");
                sw.Write("ScaleName;");
                sw.Write("SerialNumber;");
                sw.Write("IP_Address;");
                sw.Write("ComPort;");
                sw.Write(Field_1_Lbl + ";");
                sw.Write(Field_2_Lbl + ";");
                sw.Write(Field_3_Lbl + ";");
                sw.Write("Brut;");
                sw.Write("Tare;");
                sw.Write("Net;");
                sw.Write("Unit;");
                sw.Write("IsManualTare;");
                sw.WriteLine();
            }
        }

        /// <summary>
        /// Adds one weighing to the in-memory list and to the CSV log. It returns 0 on success and
        /// 1 on any exception. A failure after the list is updated, for example a locked file,
        /// leaves the record in the list but not in the file.
        /// </summary>
        private int AppendNewRecord()
        {
            try
            {
                // When there is no serial port, the ComPort column is written as an empty string.
                string COM = "";

                if (Scale.ComPort != null)
                {
                    COM = Scale.ComPort.PortName;
                }

                string IP = "";
                // The IP column is filled only for UDP connections, and is empty otherwise.
                if (Scale.Udp)
                {
                    IP = Scale.UdpSendEndpoint.Address.ToString();
                }

                WeighingRecord wr = new WeighingRecord(DateTime.Now, Environment.MachineName, Environment.UserName, scale.Name, scale.SerialNumber, IP, COM,
                    Field_1, Field_2, Field_3, Scale.W_Brut.ToString(), Scale.W_Tare.ToString(), Scale.W_Net.ToString(), Scale.W_Unit, Scale.W_Flag_ManualTare.ToString());

                // Caps the list. When it holds more than 100 records, the one with the earliest
                // timestamp is removed before the new one is added. For example, 101 records
                // become 100 and then 101 again, so the list settles at 101 entries.
                if (Weighing_List.Count > 100)
                {
                    foreach (WeighingRecord W in Weighing_List)
                    {
                        // Min is recomputed for each item. The break right after Remove ends the
                        // loop so that only one record is dropped per call.
                        if (W.Timestamp.Equals(Weighing_List.Min(x => x.Timestamp)))
                        {
                            Weighing_List.Remove(W);
                            break;
                        }
                    }
                }

                Weighing_List.Add(wr);

                // If the log file was deleted or moved since it was chosen, it is recreated with a
                // header before the row is written.
                if (!File.Exists(LogFilePath))
                {
                    CreateLog(LogFilePath);
                }

                using (StreamWriter sw = File.AppendText(LogFilePath))
                {
                    // The first column uses a fixed day/month/year format with a comma before the
                    // milliseconds. The Date and Time columns use the current culture's short date
                    // and long time formats, so they depend on the machine's regional settings.
                    sw.Write(wr.Timestamp.ToString("dd/MM/yyyy HH:mm:ss,fff") + ";");
                    sw.Write(wr.Timestamp.ToShortDateString() + ";");
                    sw.Write(wr.Timestamp.ToLongTimeString() + ";");
                    sw.Write(wr.MachineName + ";");
                    sw.Write(wr.UserName + ";");
                    sw.Write(wr.ScaleName + ";");
                    sw.Write(wr.SerialNumber + ";");
                    sw.Write(wr.IP_Address + ";");
                    sw.Write(wr.ComPort + ";");
                    sw.Write(wr.Field_1 + ";");
                    sw.Write(wr.Field_2 + ";");
                    sw.Write(wr.Field_3 + ";");
                    sw.Write(wr.Brut + ";");
                    sw.Write(wr.Tare + ";");
                    sw.Write(wr.Net + ";");
                    sw.Write(wr.Unit + ";");
                    sw.Write(wr.IsManualTare + ";");
                    sw.WriteLine();
                }

                // A new one-shot System.Timers.Timer is made for each record. AutoReset false
                // makes LogButtonTimer_Elapsed fire once after the interval set below.
                Timer logButtonTimer = new Timer() { AutoReset = false };
                logButtonTimer.Elapsed += LogButtonTimer_Elapsed;

                // Manual weighing, when the data logger is off: optional beep, running count and
                // net total, the Recorded flag, and the count shown on the log button for 2000 ms.
                if (!dataLogger)
                {
                    if (SoundSw) System.Media.SystemSounds.Hand.Play();
                    Count_W += 1;
                    Total_W += Scale.W_Net;
                    Recorded = true;

                    ViewLogButton.Background = Brushes.AliceBlue;
                    // The count is drawn as a TextBlock that replaces the button's content, placed
                    // with a fixed top margin and clipped.
                    TextBlock Count_W_Lbl = new TextBlock()
                    {
                        Text = string.Format("{0}", count_W),
                        Margin = new System.Windows.Thickness(0, 26, 0, 0),
                        Height = 35,
                        MinWidth = 35,
                        ClipToBounds = true,
                        TextAlignment = System.Windows.TextAlignment.Center
                    };
                    ViewLogButton.Content = Count_W_Lbl;
                    logButtonTimer.Interval = 2000;
                    logButtonTimer.Enabled = true;
                }
                else
                {
                    // While the data logger runs, each automatic record only flashes the button
                    // for 100 ms, and the count and total are not changed.
                    ViewLogButton.Background = Brushes.AliceBlue;
                    logButtonTimer.Interval = 100;
                    logButtonTimer.Enabled = true;
                }
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }
        #endregion
        #endregion
    }
}
