using System;
using System.Net.Sockets;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Gma.QrCodeNet.Encoding.Windows.Render;
using Gma.QrCodeNet.Encoding;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Linq;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Windows.Automation.Provider;
using System.Runtime.Remoting.Contexts;

namespace PC_ALTADOR {
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow, INotifyPropertyChanged
    {
        //Variables
        #region Variables
            public UdpClient _listener;
            public int pr;
            private bool lockusersettings = false;              
            private bool lockfactorysettings = false;           
            private string dC_Path;                             
            public SerialPort serialScanner;                    
            private bool show_QRcode = false;                   
            private bool sw_SendKeys = false;                   
            private string suffix;                              
            private int rb_Suffix;                              
            private bool explore_COM = false;                   
            private bool explore_NET = false;                   
            private int remote_UDP = 8002;                      
            private int local_UDP = 8003;                       
            public string AutoCom;
            public int AutoBaudRate;
            public string AutoIP;
            public int AutoIPremote;
            public int AutoIPlocal;
            public string AutoConnect; 
            private string logFilePath = @"C:\ALTADOR\PC_ALTADOR.db";
            private string factoryLogFilePath = @"C:\ALTADOR\PC_FACTORY_ALTADOR.db";
            private bool autoLog = false;
            private double minStabTime = 1;
            private bool dataLogger = false;
            private double timeLapse = 5000;
            private bool forceUnload = false;
            private double minWeight = 1;
            private bool soundSw = false;
            private double whiteOutVisibility = 0;
            public bool Recorded = false;
            public double last_w = 0;
            private double count_W = 0;
            private double total_W = 0;
            private string field_1;
            private string field_2;
            private string field_3;
            private string field_1_Lbl;
            private string field_2_Lbl;
            private string field_3_Lbl; 
            public bool hold = true;
            public Point startPoint;
            #endregion

        #region Controls
            internal Button Connect;
            internal StackPanel _Connect;
            internal Button Settings;
            internal StackPanel _Settings;
            internal Button Help;
            internal Viewbox MainView;
            internal Grid MainGrid;
            internal Canvas Display;
            internal StackPanel Leds;
            internal Label Flag_Stab;
            internal Label Flag_Tare;
            internal Image TareImage;
            internal Label Flag_Zero;
            internal Label Flag_Net;
            internal Label Weight;
            internal Image HR_on;
            internal Image Flag_R1;
            internal Image Flag_R2;
            internal Canvas Button_pannel;
            internal Button Tare_command;
            internal Button PresetTare_command;
            internal Button Print_command;
            internal Button Zero_command;
            internal Button HR_command;
            internal Button Hold_mode;
            internal Button BN_command;
            internal Button Altador_setup;
            internal Image ErrorIcon;
            internal ProgressRing SelScale;
            internal TextBox QR_msg;
            internal TextBox Progress_count;
            internal MetroTabControl tabAPPSettings;
            internal MetroTabItem LogSettings;
            internal TextBox txtLogFile;
            internal Button BrowseFile;
            internal ToggleSwitch AutoLog_sw;
            internal TextBox txtStabilityTime;
            internal ToggleSwitch Unload_sw;
            internal TextBox txtMinWeight;
            internal ToggleSwitch Sound_sw;
            internal ToggleSwitch DataLogger_sw;
            internal TextBox txtTimeLapse;
            internal ToggleSwitch QR_sw;
            internal ToggleSwitch SendKeys_sw;
            internal RadioButton radioButton1;
            internal RadioButton radioButton2;
            internal RadioButton radioButton3;
            internal Button SaveCurrentConnection;
            internal ToggleSwitch COM_sw;
            internal ToggleSwitch NET_sw;
            internal TextBox txtUDP;
            internal TextBox txtLocalUDP;
            internal Label lblScanPort;
            internal TextBox txtScanPort;
            internal Label lblPrinterName;
            internal TextBox txtPrinterName;
            internal Label lblDC_Path;
            internal TextBox txtDC_Path;
            internal Button DC_Browser;
            internal Button Program_Hash;
            internal Label pHash;
            internal MetroTabControl tabALTADORSettings;
            internal TextBox txtName;
            internal TextBox txtSerial;
            internal TextBox txtId;
            internal TextBox txtType;
            internal TextBox txtVersion;
            internal TextBox txtWifi;
            internal ToggleSwitch Seal_sw;
            internal Label lblHash;
            internal TextBox txtHash;
            internal Label IntVersion;
            internal TextBox txtVersionInternal;
            internal ToggleSwitch InitZero_sw;
            internal NumericUpDown IZSR_Ud;
            internal ToggleSwitch ZeroTracking_sw;
            internal NumericUpDown ZeroTracking_Ud;
            internal ToggleSwitch AutoTare_sw;
            internal ToggleSwitch TareStab_sw;
            internal ToggleSwitch TareMode_sw;
            internal NumericUpDown Filter_Ud;
            internal ToggleSwitch Animal_sw;
            internal ToggleSwitch Motion_sw;
            internal TextBox txtEstRange;
            internal TextBox txtRate;
            internal ToggleSwitch SPS_sw;
            internal TextBox txtCOM;
            internal ComboBox comboBaud;
            internal MetroTabItem ScaleDefTab;
            internal ToggleSwitch Negative_sw;
            internal ComboBox comboUnit;
            internal TextBox txtDec;
            internal ComboBox comboRange;
            internal Label lblR1;
            internal TextBox txtMax;
            internal ComboBox comboEsc;
            internal Label lblR2;
            internal TextBox txtMax2;
            internal ComboBox comboEsc2;
            internal Label SPAN_lbl;
            internal ToggleSwitch SPAN_sw;
            internal TextBox txtInitZero;
            internal Button AdjustZero;
            internal TextBox txtSlope;
            internal Button AdjustSpan;
            internal NumericUpDown Adjust_UD;
            internal TextBox txtctsesc;
            internal TextBox txtVesc;
            internal TextBox txtVInput;
            internal TextBox txtadc;
            internal TextBox txtgeoadj;
            public TextBox txtgeoloc;
            internal Button PostalCode;
            internal Button PrintAdjLabel;
            internal Button SaveAdjust;
            internal Button ResetScale;
            internal Button RestoreAdjust;
            internal Button RestoreSettings;
            internal MetroTabItem LinAdjust;
            internal ToggleSwitch Lin_sw;
            internal Button Lin0;
            internal TextBox txt_lin00;
            internal TextBox txt_lin01;
            internal Button Lin1;
            internal TextBox txt_lin10;
            internal TextBox txt_lin11;
            internal Button Lin2;
            internal TextBox txt_lin20;
            internal TextBox txt_lin21;
            internal MetroTabItem PowerAlarmTab;
            internal TextBox txtVin;
            internal TextBox txtVinVolt;
            internal TextBox txtVinMin;
            internal TextBox txtVinMinVolt;
            internal TextBox txtVinMax;
            internal TextBox txtVinMaxVolt;
            internal TextBox txtVoutMin;
            internal TextBox txtVoutMinVolt;
            internal TextBox txtVoutMax;
            internal TextBox txtVoutMaxVolt;
            internal TextBox txtTemp;
            internal ToggleSwitch TempComp_sw;
            internal TextBox TempCorrec;
            internal TextBox poliA;
            internal TextBox poliB;
            internal TextBox poliC;
            internal ToggleSwitch BullMode_sw;
            internal MetroTabItem NetWiFiAP;
            internal TextBox txtAPSSID;
            internal TextBox txtAPPSW;
            internal TextBox txtAPIP;
            internal ToggleSwitch W_AP_sw;
            internal Button SaveSettingsAP;
            internal TextBox txtTCP;
            internal TextBox txtUDPR;
            internal TextBox txtUDPL;
            internal MetroTabItem NetWiFiSTA;
            internal TextBox txtSTASSID;
            internal TextBox txtSTAPSW;
            internal TextBox txtSTAIP;
            internal Label lblSTAMask;
            internal TextBox txtSTAMask;
            internal Label lblSTAGateway;
            internal TextBox txtSTAGateway;
            internal ToggleSwitch STADHCP_sw;
            internal Button SaveSettings;
            internal TextBox txtTCPS;
            internal TextBox txtUDPRS;
            internal TextBox txtUDPLS;
            internal MetroTabItem Network;
            internal TextBox txtIP;
            internal Label lblMask;
            internal TextBox txtMask;
            internal Label lblGateway;
            internal TextBox txtGateway;
            internal ToggleSwitch DHCP_sw;
            internal Button SaveNetSettings;
            internal TextBox txtNetUDPRS;
            internal TextBox txtNetUDPLS;
            internal MetroTabItem LTE;
            internal TextBox txtAPN;
            internal TextBox txtSRV;
            internal TextBox txtURL;
            internal Label QrImage;
            internal Image QrCodeImage;
            internal ListView AltadorList;
            internal Button ViewLogButton;
            internal Grid WeighingLog;
            internal Button WeighingRecordSettings;
            internal TextBox txtCountW;
            internal TextBox txtTotalW;
            internal Button ResetTotal;
            internal Label lbltxtField_1;
            internal TextBox txtField_1;
            internal Label lbltxtField_2;
            internal TextBox txtField_2;
            internal Label lbltxtField_3;
            internal TextBox txtField_3;
            internal ListView WeighingList;
            internal GridView WeighingListGrid;
            internal GridViewColumn TimestampColumn;
            internal System.Windows.Controls.Primitives.StatusBar StatusBar;
            internal Button Unlock;
            internal Image lockicon;
            internal TextBlock Model;
            internal TextBlock Serial;
            internal TextBlock TC_Number;
            internal Image OimlClass;
            internal TextBlock Scale_Def;
            internal CustomValidationPopup MetroPopUpAbout;
            internal StackPanel sp_about;
            internal StackPanel sp_about_h;
            internal Button AbouPopUpClose;
        #endregion
       //Windows API to get focus window
            [DllImport("user32.dll")]
                public static extern IntPtr GetForegroundWindow();
                [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
                public static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);
                [DllImport("user32.dll", SetLastError = true)]
                private static extern bool SetForegroundWindow(IntPtr hWnd);
        //Altador connector class
            public ALTADOR Scale
        {
            get { return scale; }
            set { scale = value; }
        }
        //Altador USB list
            public List<ALTADOR> AvailableXTREMS { get; set; }
        //Window to manage GeoAdjust  
            private Window GeoAdj;
                #region FUNCTIONS  
                    /// <summary>
                    /// Update the visual. When a new weight in HR arrives to the program.
                    /// </summary> 
            private void Scale_WeightChanged(object sender, EventArgs e)
            {
                // The event arrives off the UI thread. Invoke is synchronous, so the caller waits
                // until every control below has been updated.
                Dispatcher.Invoke(() => 
                {
                    Thickness margin = HR_on.Margin;
                    switch (Scale.W_Unit)
                    {
                        // Unit codes are two characters, padded with a space where needed, so "g "
                        // and "t " must keep the trailing blank. An unlisted unit leaves the HR
                        // marker where it was.
                        case "g ":
                            margin.Left = 284.7;
                            HR_on.Margin = margin;
                        break;
                        case "kg":
                            margin.Left = 270.7;
                            HR_on.Margin = margin;
                        break;
                        case "t ":
                            margin.Left = 300;
                            HR_on.Margin = margin;
                        break;
                        case "oz":
                            margin.Left = 273.5;
                            HR_on.Margin = margin;
                        break;
                        case "lb":
                            margin.Left = 286.7;
                            HR_on.Margin = margin;
                        break;
                    }
              
                    
                    // One scale division in display units. For example, CurEsc 5 with
                    // DecimalPlaces 2 gives div = 0.05, and MinWeight 20 then gives a threshold of
                    // 1.00.
                    double div = Scale.CurEsc / Math.Pow(10, Scale.DecimalPlaces);
                    double _minweight = MinWeight * div;
                    // Below the minimum net weight the load counts as removed. The next stable
                    // weighing may then be recorded again, and last_w restarts from the current
                    // gross.
                    if (Scale.W_Net < _minweight)
                    {
                        Recorded = false;
                        last_w = Scale.W_Brut;
                    }

                    // Without forced unload, the recorded latch is cleared on every update. Any
                    // stable change larger than one division can then be logged without emptying
                    // the platform first.
                    if (!ForceUnload)
                    {
                        Recorded = false;
                    }
                
                    if(Scale.W_Flag_ManualTare)
                    {
                        TareImage.Source = new BitmapImage(new Uri(@"/PIC\Ind_ManualTare.png", UriKind.Relative));
                    }
                    else
                    {
                        TareImage.Source = new BitmapImage(new Uri(@"/PIC\Ind_Tare.png", UriKind.Relative));
                    }
                    if (scale.FirmwareVersionInternal.CompareTo("V2") < 0 && scale.FirmwareVersionInternal.CompareTo("V3") < 0)
                    {
                        LinAdjust.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        LinAdjust.Visibility = Visibility.Visible;
                    }
                    // A seal state of "1" locks every calibration and metrological control,
                    // whatever LockUserSettings says.
                    if (Scale.SealSwitchState == "1")
                    {
                        InitZero_sw.IsEnabled = false;
                        IZSR_Ud.IsEnabled = false;
                        ZeroTracking_sw.IsEnabled = false;
                        ZeroTracking_Ud.IsEnabled = false;
                        txtEstRange.IsEnabled = false;
                        comboUnit.IsEnabled = false;
                        txtDec.IsEnabled = false;
                        txtMax.IsEnabled = false;
                        comboEsc.IsEnabled = false;
                        txtMax2.IsEnabled = false;
                        comboEsc2.IsEnabled = false;
                        Negative_sw.IsEnabled = false;
                        comboRange.IsEnabled = false;
                        SPAN_sw.IsEnabled = false;
                        txtInitZero.IsEnabled = false;
                        txtSlope.IsEnabled = false;
                        AdjustSpan.IsEnabled = false;
                        AdjustZero.IsEnabled = false;
                        Adjust_UD.IsEnabled = false;
                        txtgeoadj.IsEnabled = false;
                        txtgeoloc.IsEnabled = false;
                        AutoTare_sw.IsEnabled = false;
                        TareStab_sw.IsEnabled = false;
                        Hold_mode.Visibility = Visibility.Hidden;
                        BrushConverter bc = new BrushConverter();
                        // While sealed, printing is blocked in high-resolution mode and allowed
                        // otherwise.
                        if (Scale.W_Flag_HighRes)
                        {
                            Print_command.IsEnabled = false;
                            Print_command.Background = Brushes.LightGray;
                        }
                        else
                        {
                            Print_command.IsEnabled = true;
                            Print_command.Background = (Brush)bc.ConvertFrom("#FF79858B");
                        }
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
                        // When unsealed, the calibration controls come back only if user settings
                        // are not locked. The tare switches, hold and print come back in every
                        // case.
                        if(!LockUserSettings)
                        {
                            InitZero_sw.IsEnabled = true;
                            IZSR_Ud.IsEnabled = true;
                            ZeroTracking_sw.IsEnabled = true;
                            ZeroTracking_Ud.IsEnabled = true;
                            txtEstRange.IsEnabled = true;
                            comboUnit.IsEnabled = true;
                            txtDec.IsEnabled = true;
                            txtMax.IsEnabled = true;
                            comboEsc.IsEnabled = true;
                            txtMax2.IsEnabled = true;
                            comboEsc2.IsEnabled = true;
                            Negative_sw.IsEnabled = true;
                            comboRange.IsEnabled = true;
                            SPAN_sw.IsEnabled = true;
                            txtInitZero.IsEnabled = true;
                            txtSlope.IsEnabled = true;
                            AdjustSpan.IsEnabled = true;
                            AdjustZero.IsEnabled = true;
                            Adjust_UD.IsEnabled = true;
                            txtgeoadj.IsEnabled = true;
                            txtgeoloc.IsEnabled = true;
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
                        AutoTare_sw.IsEnabled = true;
                        TareStab_sw.IsEnabled = true;
                        Hold_mode.Visibility = Visibility.Visible;
                        Print_command.IsEnabled = true;
                        
                    }
                });
            }

            /// <summary>
            /// Print healthy message when a new stable HR weight arrives to the program.
            /// </summary> 
            private void Scale_NewStableWeight(object sender, EventArgs e)
                {
                    // Sealed and high resolution: no QR, no log, no keystrokes for this weighing.
                    if (Scale.SealSwitchState == "1" && Scale.W_Flag_HighRes)
                    {
                        QrImage.Visibility = Visibility.Collapsed;
                        return;
                    }
                    // Computed before dispatching, from the values at the moment the event fired.
                    double div = Scale.CurEsc / Math.Pow(10, Scale.DecimalPlaces);
                    double _minweight = MinWeight * div;
                    double _weightdif = Math.Abs(last_w - Scale.W_Brut);
                    Dispatcher.Invoke(() => 
                    {
                        // A record needs net above the minimum, a change of more than one division
                        // since last_w, and no latch set.
                        if (Scale.W_Net > _minweight && _weightdif > div && !Recorded)
                        {
                            // AppendNewRecord is called again for as long as it returns a positive
                            // value.
                            if(AutoLog)
                            {
                                while (AppendNewRecord() > 0) ; //Add to db log
                            }
                    
                            // The last two characters of W_Display are the unit and are cut off
                            // before parsing with the invariant culture. If parsing fails, no
                            // keystrokes are sent.
                            if (Sw_SendKeys && double.TryParse(Scale.W_Display.Substring(0, Scale.W_Display.Length - 2),
                                    NumberStyles.Any, NumberFormatInfo.InvariantInfo, out double sendKeysWeight))
                            {
                                StringBuilder builder = new StringBuilder(256);
                                IntPtr handle = GetForegroundWindow();
                                if(GetWindowText(handle, builder, 256) > 0)
                                {
                                    // Keeps keystrokes from going to the desktop shell window.
                                    if(builder.ToString() != "Program Manager")
                                    {
                                        if(SetForegroundWindow(handle))
                                        {
                                            // Convert.ToString uses the current culture, so 12.5
                                            // is typed as "12,5" under a comma-decimal locale. The
                                            // chosen suffix follows.
                                            System.Windows.Forms.SendKeys.SendWait(Convert.ToString(sendKeysWeight) + suffix);
                                        }
                                    }
                                }
                            }                       
                            
                            if (Show_QRcode)
                            {
                                string wStr;
                                if (double.TryParse(Scale.W_Display.Substring(0, Scale.W_Display.Length - 2), 
                                    NumberStyles.Any, NumberFormatInfo.InvariantInfo, out double qrWeight))
                                {
                                    // The unit is appended only while the scale is sealed.
                                    if (Scale.SealSwitchState == "1")
                                    {
                                        wStr = Convert.ToString(qrWeight, NumberFormatInfo.CurrentInfo) + " " + Scale.W_Unit + suffix;
                                    }
                                    else
                                    {
                                        // The suffix is appended in both branches.
                                        wStr = Convert.ToString(qrWeight, NumberFormatInfo.CurrentInfo) + suffix;
                                    }
                                }
                                else
                                {
                                    // The raw display text is used when it cannot be parsed, unit
                                    // included and without the suffix.
                                    wStr = Scale.W_Display;
                                }
                            
                                Gma.QrCodeNet.Encoding.QrCode qrCode;
                                var _qrencoder = new QrEncoder(ErrorCorrectionLevel.H);
                                // Right-aligned to at least 15 characters. At level H a version 2
                                // symbol holds 16 bytes, so a padded text of 15 or 16 characters
                                // stays at version 2.
                                _qrencoder.TryEncode(string.Format("{0,15}", wStr), out qrCode);
                              
                                // 8-pixel modules with a 4-module quiet zone. The 264-pixel bitmap
                                // is 33 modules wide: 25 for a version 2 symbol plus 4 on each
                                // side.
                                var _rendererBitMap = new WriteableBitmapRenderer(new FixedModuleSize(8, QuietZoneModules.Four), Colors.Black, Colors.White);
                                var _imgStream = new WriteableBitmap(264, 264, 96, 96, PixelFormats.Gray8, null);
                                _rendererBitMap.Draw(_imgStream, qrCode.Matrix);
                                QrCodeImage.Source = _imgStream;
                                QrImage.Visibility = Visibility.Visible;
                              
                            }
                            else
                            {
                                QrImage.Visibility = Visibility.Collapsed;
                            }
                            // The next record then needs a change of more than one division from
                            // this gross weight.
                            last_w = Scale.W_Brut;
                        }
                        else
                        {
                            // Only the image is cleared. The QR panel's visibility is left as it
                            // was.
                            QrCodeImage.Source = null;
                        }
                    });
                } 

            /// <summary>
            /// Send print command.
            /// </summary>  
            private void Scale_Print(object sender, EventArgs e)
            {
                double div = Scale.CurEsc / Math.Pow(10, Scale.DecimalPlaces);
                double _minweight = MinWeight * div;
                double _weightdif = Math.Abs(last_w - Scale.W_Brut);
                // Sealed and high resolution: nothing is logged and no acknowledgement is sent,
                // and printing is not reset here.
                if (Scale.SealSwitchState == "1" && Scale.W_Flag_HighRes)
                {
                    return;
                }
                // On top of the stable-weighing rules, a print record also needs no error status
                // and the stability flag set.
                if (Scale.W_Net > _minweight && _weightdif > div && Scale.error_status == 0 && Scale.W_Flag_Stability && !Recorded)
                {
                    // Blocks until the record is written, so the log entry exists before any
                    // acknowledgement goes out.
                    Dispatcher.Invoke(() => 
                    {
                        while (AppendNewRecord() > 0) ; //Add to db log
                    }); 
                    last_w = Scale.W_Brut;
                    // The acknowledgement is sent five times, 100 ms apart, which holds the
                    // calling thread for about half a second.
                    for (int _x = 0; _x < 5; _x++)
                    {
                        // Framed with STX and ETX. Id is written as two upper-case hex digits, so
                        // Id 10 gives "0A".
                        string command = string.Format("\x000200{0:X2}p010701R00\x0003\r\n", Scale.Id);//Print command with selected format
                        Scale.PrintAck(command);//Reception Ack
                        Thread.Sleep(100);
                    }
                }
                else
                {
                    // The same five-fold repetition and framing, with the alternative command.
                    for (int _x = 0; _x < 5; _x++)
                    {
                        string command = string.Format("\x000200{0:X2}p010701300\x0003\r\n", Scale.Id);//Unclass print command
                        Scale.PrintAck(command);//Reception Ack
                        Thread.Sleep(100);
                    }

                }
                // Cleared after either path so that a later print request can be handled.
                Scale.printing = false;
            }

        private void DataLoggerTimer_Tick(object sender, EventArgs e)
        {
            // Logs only while ConnectState is false. Sealed high-resolution readings are left out
            // here as well.
            if(!Scale.ConnectState)
            {
                if (Scale.SealSwitchState != "1" || !Scale.W_Flag_HighRes)
                {
                    // The timer tick may come from another thread, so records are written on the
                    // UI thread.
                    Dispatcher.Invoke(() =>
                    {
                        while (AppendNewRecord() > 0) ; //Add to db log
                    });
                }
            }
        }
            #endregion
    }
}
