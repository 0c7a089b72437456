/*
 * Shows a running visitor count and current occupancy, built from the cumulative in and out
 * counters that an HTTP device reports, and keeps both in application settings across restarts. On
 * load the window reads the settings and takes a counter baseline with InitPeopleCount. It then
 * starts a thread running People, which reads the response line by line, adds only increases over
 * the last seen values, and posts display updates and settings saves to the UI thread. A
 * one-second DispatcherTimer hides the cursor and overlay buttons in full screen once the mouse
 * stays still, and mouse movement shows them again.
 */
namespace PeopleCounterLite
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;

    /// <summary>
    /// PeopleCounterLiteMain.xaml 的互動邏輯
    /// </summary>
    public partial class PeopleCounterLiteMain : Window
    {
        /// <summary>
        /// Total entries. People only ever adds to it, so exits never lower it.
        /// </summary>
        public int VisitorCount;
        /// <summary>
        /// Visitors inside now: entries add, exits subtract, and People keeps it at zero or above.
        /// </summary>
        public int CurrentOccupancy;
        /// <summary>
        /// inPeople and outPeople hold the device's last seen cumulative counters, which are the
        /// baseline that each new line is compared with.
        /// </summary>
        public int inPeople;
        public int outPeople;
        public int AdjustCO;
        /// <summary>
        /// Both reading loops check this before handling a line, and PeopleCountFunction starts
        /// nothing while it is false.
        /// </summary>
        public bool IsRunning = true;
        public string IPAdress = "";
        public string Loginuser = "";
        public string Loginpassword = "";
        public string VisitorCountString = "";
        public string CurrentOccupancyString = "";
        /// <summary>
        /// Created up front so that Loaded can call CheckConnection on it. It is replaced once
        /// closed, because WPF cannot show a closed window again.
        /// </summary>
        public PeopleCounterLiteSetting settingWindow = new PeopleCounterLiteSetting();
        /// <summary>
        /// Held so that closing the window can stop the reader. A new Thread is a foreground thread
        /// and would otherwise keep the process alive.
        /// </summary>
        public Thread sample = null;
        public DispatcherTimer Timer_MouseMove = null;
        /// <summary>
        /// True while the window is borderless and maximized. The mouse timer acts only in this
        /// state.
        /// </summary>
        public bool FullScreen = false;
        public PeopleCounterLiteMain()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Shows the existing settings window, or creates a new one owned by this window after the
        /// old one has closed. The error paths also call it to bring up the connection message.
        /// </summary>
        private void Button_Click_OpenSetting(object sender, RoutedEventArgs e)
        {
            if (settingWindow != null)
            {
                if (settingWindow.IsClosed == true)
                {
                    settingWindow = new PeopleCounterLiteSetting();
                    settingWindow.Owner = this;
                    settingWindow.Show();
                }
                else
                {
                    settingWindow.Show();
                }
            }
        }
        private void MainWindow_OnLClose(object sender, EventArgs e)
        {
            if (sample != null && sample.IsAlive)
            {
                sample.Abort();
            }
            if (Timer_MouseMove != null)
            {
                Timer_MouseMove.Stop();
            }
        }
        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The count includes this process, so two or more means another copy is already
            // running. This copy then shuts down before it reads settings or contacts the device.
            System.Diagnostics.Process[] instance = System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName);
            if (instance.Length >= 2)
            {
                System.Windows.Application.Current.Shutdown();
                return;
            }
            settingWindow.Owner = this;
            IPAdress = Properties.Settings.Default.IpAddress;
            Loginuser = Properties.Settings.Default.User;
            Loginpassword = Properties.Settings.Default.Password;
            VisitorCountString = Properties.Settings.Default.VisitorCountString;
            CurrentOccupancyString = Properties.Settings.Default.CurrentOccupancyString;
            MainVCstring.Content = VisitorCountString;
            MainCOstring.Content = CurrentOccupancyString;
            CurrentOccupancy = Properties.Settings.Default.CurrentOccupancyNum;
            VisitorCount = Properties.Settings.Default.VisitorCountNum;
            settingWindow.CheckConnection();
            PeopleCountFunction();


            // Ticks once a second. Three ticks in a row without movement hide the cursor and
            // overlay, which takes about three seconds.
            Timer_MouseMove = new System.Windows.Threading.DispatcherTimer();
            Timer_MouseMove.Tick += new EventHandler(Timer_MouseMove_Tick);
            Timer_MouseMove.Interval = new TimeSpan(0, 0, 1);
            Timer_MouseMove.Start();
        }

        //程式一執行就要做算人數功能,因為重開起來人數可能會不一樣
        //讀取與完成後,作為 in,out 的基準
        public bool InitPeopleCount()
        {
            // Each response line is checked with StringParse for both in and out fields. The first
            // line that carries both sets the baseline.
            HttpWebRequest WebReq = (HttpWebRequest)WebRequest.Create("http://" + IPAdress + "/cgi-bin/cmd/encoder?GET_IVS_MSG=OC,3");
            WebReq.Credentials = new NetworkCredential(Loginuser, Loginpassword);
            WebReq.Method = "GET";
            WebReq.ContentType = "text/xml";

            try
            {
                using (HttpWebResponse WebResp = WebReq.GetResponse() as HttpWebResponse)
                {
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(WebResp.GetResponseStream()))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Ends the read early when IsRunning is false; that or any error leaves
                            // the baseline unread and returns false.
                            if (IsRunning == false)
                            {
                                break;
                            }
                            else
                            {
                                string inPeo = StringParse("in", line);
                                string outPeo = StringParse("out", line);
                                // Lines that lack either field are skipped. int.Parse throws on a
                                // non-numeric value, and the catch below reports it.
                                if (inPeo != "" && outPeo != "")
                                {
                                    inPeople = int.Parse(inPeo);
                                    outPeople = int.Parse(outPeo);
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                // As in CheckConnection, the settings window shows the error so that the settings
                // can be corrected and saved again.
                Button_Click_OpenSetting(this, null);
                settingWindow.Label_Connection.Content = ex.Message;
            }
            return false;
        }
        public void People()
        {
            // Sends the same request as InitPeopleCount, but keeps reading until the stream ends,
            // IsRunning becomes false or an error occurs.
            HttpWebRequest Request = (HttpWebRequest)WebRequest.Create("http://" + IPAdress + "/cgi-bin/cmd/encoder?GET_IVS_MSG=OC,3");
            Request.Credentials = new NetworkCredential(Loginuser, Loginpassword);
            Request.Method = "GET";
            Request.ContentType = "text/xml";


            try
            {
                using (HttpWebResponse Response = Request.GetResponse() as HttpWebResponse)
                {
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(Response.GetResponseStream()))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null && IsRunning == true)
                        {

                            string inPeo = StringParse("in", line);
                            string outPeo = StringParse("out", line);

                            if (inPeo != "" && outPeo != "")
                            {
                                // Works from deltas against the previous line. With a baseline of
                                // in=10 and out=4, a line with in=13 and out=5 adds 3 to both
                                // totals and takes 1 from occupancy. If a counter drops, its delta
                                // is negative and is ignored, and the lower value becomes the new
                                // baseline.
                                int inPeo_Temp = int.Parse(inPeo) - inPeople;
                                int outPeo_Temp = int.Parse(outPeo) - outPeople;
                                if (inPeo_Temp > 0)
                                {
                                    CurrentOccupancy += inPeo_Temp;
                                    VisitorCount += inPeo_Temp;
                                }
                                if (outPeo_Temp > 0)
                                {
                                    CurrentOccupancy -= outPeo_Temp;
                                    // Exits cannot push occupancy below zero. For example,
                                    // occupancy 1 with 3 exits gives 0.
                                    if (CurrentOccupancy < 0)
                                    {
                                        CurrentOccupancy = 0;
                                    }
                                }

                                inPeople = int.Parse(inPeo);
                                outPeople = int.Parse(outPeo);
                            }

                            // Controls and settings belong to the UI thread, so the update is
                            // posted there. The lambda reads the fields when it runs, not when it
                            // is posted. Settings are saved for every line read.
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                MainVCNum.Content = VisitorCount;
                                MainCONum.Content = CurrentOccupancy;
                                Properties.Settings.Default.CurrentOccupancyNum = CurrentOccupancy;
                                Properties.Settings.Default.VisitorCountNum = VisitorCount;
                                Properties.Settings.Default.Save();
                            }));

                            Thread.Sleep(1);
                        }
                    }
                }
            }

            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                // Counting stops with this thread, so the settings window shows the error; saving
                // starts counting again.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Button_Click_OpenSetting(this, null);
                    settingWindow.Label_Connection.Content = ex.Message;
                }));
            }

        }
        /// <summary>
        /// Does nothing while IsRunning is false, so counting can be started again only by calling
        /// this method once IsRunning is true.
        /// </summary>
        public void PeopleCountFunction()
        {
            if (IsRunning == true)
            {
                // The baseline is read on the UI thread before the stream thread starts, so
                // loading waits for this first request. Without a baseline the stream thread would
                // add the camera's whole totals, so it does not start.
                if (InitPeopleCount() == false)
                {
                    return;
                }
                //Create a sample thread
                sample = new Thread(new ThreadStart(People));
                //Start thread
                sample.Start();
            }
        }
        /// <summary>
        /// Splits the line on ';' and each part on '=', then compares names without regard to case.
        /// For example, "IN=12;OUT=7" with name "out" gives "7". Returns "" when no part matches.
        /// Names are not trimmed, so " out=7" does not match.
        /// </summary>
        public string StringParse(string name, string line)
        {
            string[] strs = line.Split(';');
            for (int i = 0; i < strs.Count(); i++)
            {
                string[] strs2 = strs[i].Split('=');
                if (strs2[0].ToUpper() == name.ToUpper())
                {
                    return strs2[1];
                }
            }
            return "";
        }
        /// <summary>
        /// Only in full screen: each tick on which the cursor has not moved since the last check
        /// adds one to CheckCount. At three, the count resets and the cursor and both overlay
        /// images are hidden. Any movement resets the count.
        /// </summary>
        private void Timer_MouseMove_Tick(object sender, EventArgs e)
        {
            if (FullScreen == true)
            {
                try
                {
                    if (MouseMonitorHelper.HasMoved())
                    {
                        MouseMonitorHelper.CheckCount = 0;
                    }
                    else
                    {
                        MouseMonitorHelper.CheckCount++;
                        if (MouseMonitorHelper.CheckCount == 3)
                        {
                            MouseMonitorHelper.CheckCount = 0;
                            Mouse.OverrideCursor = System.Windows.Input.Cursors.None;
                            image_fullScreen.Visibility = Visibility.Hidden;
                            image_settings.Visibility = Visibility.Hidden;
                        }
                    }
                }
                catch
                {
                    throw;
                }
            }
        }
        /// <summary>
        /// Stopping and starting the timer restarts its interval, so the next tick comes a full
        /// second after the movement. HasMoved also stores the new position, so the next tick
        /// counts the cursor as still unless it moves again.
        /// </summary>
        private void MouseMoveFunction(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (MouseMonitorHelper.HasMoved())
            {
                Timer_MouseMove.Stop();
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                image_fullScreen.Visibility = Visibility.Visible;
                image_settings.Visibility = Visibility.Visible;
                Timer_MouseMove.Start();
            }
        }
        /// <summary>
        /// Switches between a borderless maximized window and a bordered one a quarter the size of
        /// the primary screen, for example 480 by 270 on a 1920 by 1080 screen, and changes the
        /// button icon to match.
        /// </summary>
        private void FullScreenFunction(object sender, RoutedEventArgs e)
        {
            if (FullScreen == true)
            {
                WindowState = WindowState.Normal;
                WindowStyle = WindowStyle.SingleBorderWindow;
                ResizeMode = ResizeMode.CanResize;
                this.Height = SystemParameters.PrimaryScreenHeight / 4;
                this.Width = SystemParameters.PrimaryScreenWidth / 4;
                FullScreen = false;
                image_fullScreen.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"\Icons\Full-Screen-Expand-256.png", UriKind.Relative));
            }
            else
            {
                // The window is returned to Normal and sized before the style change, then
                // maximized, so 650 by 440 is its size if it is later restored from maximized.
                WindowState = WindowState.Normal;
                this.Height = 440;
                this.Width = 650;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                WindowState = WindowState.Maximized;
                FullScreen = true;
                image_fullScreen.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"\Icons\Full-Screen-Collapse-256.png", UriKind.Relative));
            }
        }
        /// <summary>
        /// Reads the screen cursor position through user32 GetCursorPos. Its static state is shared
        /// by the timer tick and the mouse-move handler, both on the UI thread.
        /// </summary>
        public class MouseMonitorHelper
        {
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern bool GetCursorPos(out MPoint mpt);

            private struct MPoint
            {
                public int X;
                public int Y;
                public MPoint(int x, int y)
                {
                    X = x;
                    Y = y;
                }
            }

            /// <summary>
            /// Last position seen by HasMoved. It starts at (0,0), so the first call reports
            /// movement unless the cursor is at the origin.
            /// </summary>
            private static System.Windows.Point mousePosition;
            /// <summary>
            /// Number of consecutive timer ticks without movement. Only the tick handler changes
            /// it.
            /// </summary>
            public static int CheckCount = 0;

            /// <summary>
            /// Compares the current cursor position with the stored one and, when they differ,
            /// stores the new position, so each call reports movement since the previous call.
            /// </summary>
            public static bool HasMoved()
            {
                Point currentPosition = GetMousePoint();
                if (currentPosition == mousePosition)
                {
                    return false;
                }
                else
                {
                    mousePosition = currentPosition;
                    return true;
                }
            }
            public static System.Windows.Point GetMousePoint()
            {
                MPoint MPT = new MPoint();
                GetCursorPos(out MPT);
                return new System.Windows.Point(MPT.X, MPT.Y);
            }
        }
    }
}
