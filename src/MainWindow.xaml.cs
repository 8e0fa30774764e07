/*
 * Main window of a WPF app that drives ALTADOR scales: the constructor loads the saved settings
 * into bound properties, then either opens the saved serial or UDP connection once the window
 * loads or searches the COM ports and the network for scales to choose from. Handlers for the
 * scale's events update the view on the UI thread through Dispatcher.Invoke, so they work whatever
 * thread raises the event. A stable weight is acted on only when its net value is above the
 * minimum and its gross value differs from last_w by more than one division; it is then logged,
 * typed into the foreground window, or shown as a QR code. The handlers share last_w and Recorded,
 * which are reset whenever the net weight falls below the minimum. The seal switch state decides
 * which adjustment controls stay usable and blocks printing and logging in high resolution mode.
 */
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
using System.IO;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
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
            /// <summary>
            /// Number of connect progress events received, shown in Progress_count; it is not reset
            /// here, so it keeps counting across connections.
            /// </summary>
            public int progressCount;
            /// <summary>
            /// While true, Scale_WeightChanged leaves the user adjustment controls as they are
            /// instead of enabling them on an unsealed scale.
            /// </summary>
            private bool lockusersettings = false;              
            private bool lockfactorysettings = false;           
            private string dC_Path;                             
            public SerialPort serialScanner;                    
            /// <summary>
            /// When true, each accepted stable weight is also shown as a QR code.
            /// </summary>
            private bool show_QRcode = false;                   
            /// <summary>
            /// When true, each accepted stable weight is typed into the foreground window with
            /// suffix appended.
            /// </summary>
            private bool sw_SendKeys = false;                   
            /// <summary>
            /// Appended to the weight typed into other windows and to the QR text.
            /// </summary>
            private string suffix;                              
            private int rb_Suffix;                              
            private bool explore_COM = false;                   
            private bool explore_NET = false;                   
            /// <summary>
            /// Default UDP ports; the constructor replaces both with the saved settings.
            /// </summary>
            private int remote_UDP = 8002;                      
            private int local_UDP = 8003;                       
            public string AutoCom;
            public int AutoBaudRate;
            public string AutoIP;
            public int AutoIPremote;
            public int AutoIPlocal;
            public string AutoConnect; 
            /// <summary>
            /// Default log path; the constructor replaces it with the saved setting. The factory
            /// path keeps its default here.
            /// </summary>
            private string logFilePath = @"C:\ALTADOR\PC_ALTADOR.db";
            private string factoryLogFilePath = @"C:\ALTADOR\PC_FACTORY_ALTADOR.db";
            /// <summary>
            /// When true, each accepted stable weight is appended to the log.
            /// </summary>
            private bool autoLog = false;
            private double minStabTime = 1;
            private bool dataLogger = false;
            private double timeLapse = 5000;
            private bool forceUnload = false;
            /// <summary>
            /// Minimum weight in divisions, not in units: it is multiplied by the division size
            /// before being compared with the net weight.
            /// </summary>
            private double minWeight = 1;
            private bool soundSw = false;
            private double whiteOutVisibility = 0;
            /// <summary>
            /// Cleared whenever the net weight falls below the minimum, and on every weight update
            /// unless ForceUnload is set; while true, no stable weight is recorded.
            /// </summary>
            public bool Recorded = false;
            /// <summary>
            /// Gross weight of the last accepted weighing, or of the scale when the net weight last
            /// fell below the minimum; a new weighing must differ from it by more than one
            /// division.
            /// </summary>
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
            // The scale that the handlers read from; Connect_Click disposes it before a new
            // search.
            get { return scale; }
            set { scale = value; }
        }
        //Altador USB list
            public List<ALTADOR> AvailableXTREMS { get; set; }
        //Window to manage GeoAdjust  
            private GeoAdjust GeoAdj;
        //Scale behind Scale, the division values of comboEsc and comboEsc2 in their order, the weighing list
            private ALTADOR scale;
            private readonly int[] esc = { 1, 2, 5, 10, 20, 50 };
            private DispatcherTimer DataLoggerTimer;
            public ObservableCollection<WeighingRecord> Weighing_List { get; } = new ObservableCollection<WeighingRecord>();
            public string SAP_Code { get; set; } = "";
            public string SAP_Name { get; set; } = "";
        //Program version; before 2.35 GeoAdjust compares log rows with this month, day and year
            public static double version = 2.35;
            public static string month = "04", day = "27", year = "2024";

            /// <summary>
            /// The scale object is created before InitializeComponent, so Scale is never null while
            /// the window is built.
            /// </summary>
            public MainWindow()
            {
                scale = new ALTADOR();
                InitializeComponent();
                AvailableXTREMS = new List<ALTADOR>();
                DataLoggerTimer = new DispatcherTimer();
                DataLoggerTimer.Tick += DataLoggerTimer_Tick;
                // Default labels for the three free text fields of a weighing record.
                Field_1_Lbl = "Field 1";
                Field_2_Lbl = "Field 2";
                Field_3_Lbl = "Field 3";

                // Each setter saves the settings again, as their comment says. TimeLapse goes
                // before DataLogger, which starts the timer with it.
                Properties.Settings settings = Properties.Settings.Default;
                ScannerPort = settings.ScannerPort;
                PrinterName = settings.PrinterName;
                DC_Path = settings.DC_Path;
                Show_QRcode = settings.ShowQR;
                Sw_SendKeys = settings.SendKeys;
                Rb_Suffix = settings.Suffix;
                Explore_COM = settings.ExploreCom;
                Explore_NET = settings.ExploreNET;
                Remote_UDP = settings.UDPremoteport;
                Local_UDP = settings.UDPlocalport;
                LogFilePath = settings.LogFileDefault;
                AutoLog = settings.Auto_Log;
                MinStabTime = settings.Min_Stab_Time;
                TimeLapse = settings.Time_Lapse;
                DataLogger = settings.Data_Logger;
                ForceUnload = settings.Force_Unload;
                MinWeight = settings.Min_Weight;
                SoundSw = settings.Sound_Sw;
                AutoCom = settings.AutoCom;
                AutoBaudRate = settings.AutoBaudRate;
                AutoIP = settings.AutoIP;
                AutoIPremote = settings.AutoIPremote;
                AutoIPlocal = settings.AutoIPlocal;

                // AppendNewRecord is retried until it succeeds, so the log folders must exist.
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                Directory.CreateDirectory(Path.GetDirectoryName(FactoryLogFilePath));
                ProgramHash = ExecutingHash.GetFileHash();
                // Set only after all settings are loaded, so Scale_WeightChanged keeps the user
                // adjustment controls in their current state from the start.
                LockUserSettings = true;
                // Bindings in the view read the window's own properties, such as Count_W, Total_W
                // and the Field_ values.
                DataContext = this;
                // With a saved serial port or IP, connecting starts once the window has loaded,
                // because Connect_Click uses controls of the loaded view.
                if (SavedConnection)
                {
                    Loaded += (s, e) => Connect_Click(this, e);
                }
            }

            /// <summary>
            /// True when either a serial port or an IP address was saved as the default connection.
            /// </summary>
            private bool SavedConnection => !string.IsNullOrEmpty(AutoCom) || !string.IsNullOrEmpty(AutoIP);

            /// <summary>
            /// Counters of weighings, raised through SetProperty so the bound view follows;
            /// ResetTotal_Click sets both to zero.
            /// </summary>
            public double Count_W
            {
                get { return count_W; }
                set { SetProperty(ref count_W, value); }
            }
            public double Total_W
            {
                get { return total_W; }
                set { SetProperty(ref total_W, value); }
            }
            public string Field_1
            {
                get { return field_1; }
                set { SetProperty(ref field_1, value); }
            }
            public string Field_2
            {
                get { return field_2; }
                set { SetProperty(ref field_2, value); }
            }
            public string Field_3
            {
                get { return field_3; }
                set { SetProperty(ref field_3, value); }
            }
            public string Field_1_Lbl
            {
                get { return field_1_Lbl; }
                set { SetProperty(ref field_1_Lbl, value); }
            }
            public string Field_2_Lbl
            {
                get { return field_2_Lbl; }
                set { SetProperty(ref field_2_Lbl, value); }
            }
            public string Field_3_Lbl
            {
                get { return field_3_Lbl; }
                set { SetProperty(ref field_3_Lbl, value); }
            }

            /// <summary>
            /// Raises PropertyChanged for the named property; nothing happens when no view is
            /// subscribed.
            /// </summary>
            protected void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
                #region FUNCTIONS  
                    /// <summary>
                    /// Update the visual. When a new weight in HR arrives to the program.
                    /// </summary> 
            private void Scale_WeightChanged(object sender, EventArgs e)
            {
                // Everything below touches controls, so the whole handler runs on the UI thread
                // and blocks the raising thread until it is done.
                Dispatcher.Invoke(() => 
                {
                    Thickness margin = HR_on.Margin;
                    // Moves the HR_on marker to sit after the unit text; the one character units
                    // carry a trailing space. Any other unit leaves the margin unchanged.
                    switch (Scale.W_Unit)
                    {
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
              
                    
                    // Division size in display units, e.g. CurEsc 5 and DecimalPlaces 2 give 5 /
                    // 100 = 0.05, so MinWeight 1 gives a minimum of 0.05.
                    double div = Scale.CurEsc / Math.Pow(10, Scale.DecimalPlaces);
                    double _minweight = MinWeight * div;
                    // Below the minimum the scale counts as unloaded: a new load may be recorded,
                    // and it is compared against the gross weight of the empty scale.
                    if (Scale.W_Net < _minweight)
                    {
                        Recorded = false;
                        last_w = Scale.W_Brut;
                    }

                    // Without forced unloading, the next stable weight may be recorded without
                    // first emptying the scale.
                    if (!ForceUnload)
                    {
                        Recorded = false;
                    }
                
                    // Shows which tare indicator applies, manual or normal.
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
                    // A seal switch state of "1" disables every metrological setting, from zero
                    // settings and ranges through span, geo and linearity adjustment, and hides
                    // the hold mode.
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
                        // Sealed and in high resolution, printing is turned off and greyed;
                        // otherwise it is enabled with its normal colour.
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
                        // Unsealed, the adjustment controls are enabled only when user settings
                        // are not locked, while tare, hold and print are always offered.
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
                    // Sealed and in high resolution, nothing is recorded, typed or shown, and any
                    // QR code is hidden.
                    if (Scale.SealSwitchState == "1" && Scale.W_Flag_HighRes)
                    {
                        QrImage.Visibility = Visibility.Collapsed;
                        return;
                    }
                    double div = Scale.CurEsc / Math.Pow(10, Scale.DecimalPlaces);
                    double _minweight = MinWeight * div;
                    // Distance from the last accepted weighing, e.g. last_w 0 and W_Brut 12.35
                    // give 12.35, well above a division of 0.05.
                    double _weightdif = Math.Abs(last_w - Scale.W_Brut);
                    Dispatcher.Invoke(() => 
                    {
                        // A weighing is accepted only when its net value is above the minimum, it
                        // differs by more than one division from last_w and Recorded is clear.
                        if (Scale.W_Net > _minweight && _weightdif > div && !Recorded)
                        {
                            if(AutoLog)
                            {
                                while (AppendNewRecord() > 0) ; //Add to db log
                            }
                    
                            // W_Display ends in a two character unit, which is cut off before
                            // parsing with the invariant culture, e.g. "12.35kg" gives 12.35. If
                            // parsing fails, nothing is typed.
                            if (Sw_SendKeys && double.TryParse(Scale.W_Display.Substring(0, Scale.W_Display.Length - 2),
                                    NumberStyles.Any, NumberFormatInfo.InvariantInfo, out double sendKeysWeight))
                            {
                                StringBuilder builder = new StringBuilder(256);
                                IntPtr handle = GetForegroundWindow();
                                // Keys are sent only to a foreground window that has a title, and
                                // not to the desktop window titled "Program Manager".
                                if(GetWindowText(handle, builder, 256) > 0)
                                {
                                    if(builder.ToString() != "Program Manager")
                                    {
                                        if(SetForegroundWindow(handle))
                                        {
                                            // Convert.ToString formats the weight with the current
                                            // culture, so the decimal separator typed follows the
                                            // system settings.
                                            System.Windows.Forms.SendKeys.SendWait(Convert.ToString(sendKeysWeight) + suffix);
                                        }
                                    }
                                }
                            }                       
                            
                            if (Show_QRcode)
                            {
                                string wStr;
                                // The QR text carries the unit only on a sealed scale; if the
                                // display text cannot be parsed, it is encoded as displayed.
                                if (double.TryParse(Scale.W_Display.Substring(0, Scale.W_Display.Length - 2), 
                                    NumberStyles.Any, NumberFormatInfo.InvariantInfo, out double qrWeight))
                                {
                                    if (Scale.SealSwitchState == "1")
                                    {
                                        wStr = Convert.ToString(qrWeight, NumberFormatInfo.CurrentInfo) + " " + Scale.W_Unit + suffix;
                                    }
                                    else
                                    {
                                        wStr = Convert.ToString(qrWeight, NumberFormatInfo.CurrentInfo) + suffix;
                                    }
                                }
                                else
                                {
                                    wStr = Scale.W_Display;
                                }
                            
                                Gma.QrCodeNet.Encoding.QrCode qrCode;
                                var _qrencoder = new QrEncoder(ErrorCorrectionLevel.H);
                                // The text is padded on the left to at least 15 characters, and
                                // the highest error correction level is used.
                                _qrencoder.TryEncode(string.Format("{0,15}", wStr), out qrCode);
                              
                                // Modules of 8 pixels on a 264 pixel square give 33 modules
                                // across, four of them quiet zone on each side.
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
                            // Remembers this weighing, so the same load is not accepted again
                            // until it changes by more than one division.
                            last_w = Scale.W_Brut;
                        }
                        else
                        {
                            // A rejected weighing clears the QR image, while its panel keeps its
                            // visibility.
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
                // Sealed and in high resolution, the print request is dropped before any command
                // is sent or printing is cleared.
                if (Scale.SealSwitchState == "1" && Scale.W_Flag_HighRes)
                {
                    return;
                }
                // Besides the stable weight rules, a printed weighing also needs no error status
                // and a stable reading.
                if (Scale.W_Net > _minweight && _weightdif > div && Scale.error_status == 0 && Scale.W_Flag_Stability && !Recorded)
                {
                    // AppendNewRecord runs on the UI thread and is retried for as long as it
                    // returns a positive value.
                    Dispatcher.Invoke(() => 
                    {
                        while (AppendNewRecord() > 0) ; //Add to db log
                    }); 
                    last_w = Scale.W_Brut;
                    // The command, framed by STX and ETX and addressed with the scale Id as two
                    // hex digits, e.g. Id 10 gives "0A", is sent five times with 100 ms between
                    // sends, so the caller waits about half a second.
                    for (int _x = 0; _x < 5; _x++)
                    {
                        string command = string.Format("\x000200{0:X2}p010701R00\x0003\r\n", Scale.Id);//Print command with selected format
                        Scale.PrintAck(command);//Reception Ack
                        Thread.Sleep(100);
                    }
                }
                else
                {
                    // A weighing that fails the rules gets the other print command, sent the same
                    // way five times.
                    for (int _x = 0; _x < 5; _x++)
                    {
                        string command = string.Format("\x000200{0:X2}p010701300\x0003\r\n", Scale.Id);//Unclass print command
                        Scale.PrintAck(command);//Reception Ack
                        Thread.Sleep(100);
                    }

                }
                // Cleared on every path after the commands are sent.
                Scale.printing = false;
            }

            /// <summary>
            /// The Print key does what the scale's print key does.
            /// </summary>
            private void Print_command_Click(object sender, RoutedEventArgs e)
            {
                // The click arguments are passed on as plain event arguments, since Scale_Print
                // does not read them.
                Scale_Print(sender, e);
            }

            /// <summary>
            /// Puts the log button back as the view shows it once a record has been shown on it.
            /// </summary>
            private void LogButtonTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
            {
                ((System.Timers.Timer)sender).Dispose();
                // The timer is disposed first, so it fires once; the button then returns to its
                // styled background and the "LOG" text.
                Dispatcher.Invoke(() =>
                {
                    ViewLogButton.ClearValue(BackgroundProperty);
                    ViewLogButton.Content = "LOG";
                });
            }

            private void Scale_ConnectProgress(object sender, EventArgs e)
            {
                // Counted on the raising thread, and only the display update goes to the UI
                // thread.
                progressCount++;
                Dispatcher.Invoke(() => Progress_count.Text = progressCount.ToString());
            }

            /// <summary>
            /// The scale restarted and its definition was read again: the combos and bindings follow it.
            /// </summary>
            private void Scale_Recallscaledef(object sender, EventArgs e)
            {
                Dispatcher.Invoke(() =>
                {
                    comboBaud.SelectedIndex = Scale.BaudRateCode;
                    comboRange.SelectedIndex = Scale.RangeModeCode;
                    // Unit codes start at 1 while the combo items start at 0.
                    comboUnit.SelectedIndex = Scale.W_UnitCode - 1;
                    // The division is matched by comparing item text with the scale value as text;
                    // with no match, IndexOf(null) gives -1 and the selection is cleared.
                    comboEsc.SelectedIndex = comboEsc.Items.IndexOf(comboEsc.Items.OfType<ComboBoxItem>().FirstOrDefault(x => x.Content.ToString() == Scale.CurEsc.ToString()));
                    comboEsc2.SelectedIndex = comboEsc2.Items.IndexOf(comboEsc2.Items.OfType<ComboBoxItem>().FirstOrDefault(x => x.Content.ToString() == Scale.E2.ToString()));
                    // Setting the same object again would not refresh the bindings, so the context
                    // is cleared first and every binding then reads the changed scale values
                    // again.
                    DataContext = null;
                    DataContext = this;
                });
            }

            /// <summary>
            /// Connects to the saved default connection, or lists the scales that answer on the COM
            /// ports and the network; choosing one in AltadorList connects to it.
            /// </summary>
            private async void Connect_Click(object sender, RoutedEventArgs e)
            {
                // The current scale and every scale from the last search are disposed before a new
                // search, so no old connection stays open.
                Scale.Dispose();
                foreach (ALTADOR S in AvailableXTREMS) { S.Dispose(); }
                AvailableXTREMS.Clear();
                AltadorList.ItemsSource = null;
                // A saved COM port takes precedence over a saved IP address; only without both are
                // the ports and the network searched.
                if (!string.IsNullOrEmpty(AutoCom))
                {
                    AvailableXTREMS.Add(new ALTADOR(AutoCom, AutoBaudRate));
                }
                else if (!string.IsNullOrEmpty(AutoIP))
                {
                    AvailableXTREMS.Add(new ALTADOR(AutoIP, AutoIPremote, AutoIPlocal));
                }
                else
                {
                    // Settings are copied to locals on the UI thread, so the background search
                    // reads no window property.
                    bool com = Explore_COM, net = Explore_NET;
                    int remote = Remote_UDP, local = Local_UDP;
                    string ip = Properties.Settings.Default.ExploreIP;
                    SelScale.IsActive = true;
                    // The search runs on a worker thread while SelScale is active, and the window
                    // stays responsive until it ends.
                    AvailableXTREMS = await Task.Run(() =>
                    {
                        List<ALTADOR> found = com ? ALTADOR.ExploreSerial(SerialPort.GetPortNames()) : new List<ALTADOR>();
                        if (net) { found.AddRange(ALTADOR.ExploreUdp(ip, remote, local)); }
                        return found;
                    });
                    SelScale.IsActive = false;
                }
                // An empty result shows a message and leaves the list hidden.
                if (AvailableXTREMS.Count == 0)
                {
                    ShowMessage("", "No ALTADOR scale answered.");
                    return;
                }
                // A copy, so that clearing AvailableXTREMS on selection leaves the list view alone.
                AltadorList.ItemsSource = AvailableXTREMS.ToList();
                AltadorList.Visibility = Visibility.Visible;
                // With a saved connection the first and only scale is selected at once, which
                // connects to it without a choice by the user.
                if (SavedConnection) { AltadorList.SelectedIndex = 0; }
            }

            private void ShowOrHide(UIElement element)
            {
                // Hidden counts as not visible here and becomes Visible.
                element.Visibility = element.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            }

            private void Settings_Click(object sender, RoutedEventArgs e) { ShowOrHide(tabAPPSettings); }

            private void Altador_setup_Click(object sender, RoutedEventArgs e) { ShowOrHide(tabALTADORSettings); }

            private void ViewLogButton_Click(object sender, RoutedEventArgs e) { ShowOrHide(WeighingLog); }

            private void Help_Click(object sender, RoutedEventArgs e) { MetroPopUpAbout.IsOpen = true; }

            private void AboutPopUpClose_Click(object sender, RoutedEventArgs e) { MetroPopUpAbout.IsOpen = false; }

            private void ResetTotal_Click(object sender, RoutedEventArgs e)
            {
                Count_W = 0;
                Total_W = 0;
            }

            private void PostalCode_Click(object sender, RoutedEventArgs e)
            {
                // One GeoAdjust window is created on first use, owned by this window, and reused
                // by both buttons.
                if (GeoAdj == null) { GeoAdj = new GeoAdjust(this) { Owner = this }; }
                GeoAdj.Show();
            }

            private void PrintAdjLabel_Click(object sender, RoutedEventArgs e)
            {
                if (GeoAdj == null) { GeoAdj = new GeoAdjust(this) { Owner = this }; }
                // The adjust label is printed through the same GeoAdjust instance, which is
                // created if needed without being shown.
                GeoAdj.PrintAdjustLabel();
            }

        /// <summary>
        /// Logs one record on each tick of the data logger timer, but only while Scale.ConnectState
        /// is false.
        /// </summary>
        private void DataLoggerTimer_Tick(object sender, EventArgs e)
        {
            if(!Scale.ConnectState)
            {
                // As with stable weights, nothing is logged on a sealed scale in high resolution
                // mode.
                if (Scale.SealSwitchState != "1" || !Scale.W_Flag_HighRes)
                {
                    // Writing the record goes through the UI thread, and AppendNewRecord is
                    // retried for as long as it returns a positive value.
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
