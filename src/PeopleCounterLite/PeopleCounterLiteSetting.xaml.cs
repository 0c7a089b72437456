/*
 * Shows the saved camera address, login, captions and the owner's current occupancy for editing,
 * and writes edits back both to the stored settings and to the owning PeopleCounterLiteMain. Every
 * handler casts Owner to PeopleCounterLiteMain, so the owner must be set before the window loads
 * or saves. Saving copies the values, updates the owner's captions and occupancy, and tests the
 * camera with the new login. It then aborts any running main.sample thread and calls the owner's
 * PeopleCountFunction.
 */
namespace PeopleCounterLite
{
    using System;
    using System.Net;
    using System.Windows;

    /// <summary>
    /// Settings window: camera address, login, captions and the current occupancy.
    /// </summary>
    public partial class PeopleCounterLiteSetting : Window
    {
        /// <summary>
        /// Set by the close handler; a WPF window that has closed cannot be shown again, so the
        /// Show in CheckConnection would then throw.
        /// </summary>
        public bool IsClosed = false;
        public PeopleCounterLiteSetting()
        {
            InitializeComponent();
        }
        private void SettingWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            TextBox_IpAddress.Text = Properties.Settings.Default.IpAddress;
            TextBox_User.Text = Properties.Settings.Default.User;
            TextBox_Password.Text = Properties.Settings.Default.Password;
            TextBox_VisitorCountString.Text = Properties.Settings.Default.VisitorCountString;
            TextBox_CurrentOccupancyString.Text = Properties.Settings.Default.CurrentOccupancyString;
            // A null Owner or one of another type makes this cast or access throw.
            TextBox_CurrentOccupancy.Text = ((PeopleCounterLiteMain)Owner).CurrentOccupancy.ToString();
        }
        private void SettingWindow_OnClose(object sender, EventArgs e)
        {
            IsClosed = true;
        }
        /// <summary>
        /// Sends the request that InitPeopleCount sends; on failure the window shows itself so
        /// that the user can correct the settings.
        /// </summary>
        public void CheckConnection()
        {
            PeopleCounterLiteMain main = (PeopleCounterLiteMain)Owner;
            try
            {
                // The address and login come from the owner's fields, not from the text boxes, so
                // Button_Click_Save copies them to the owner before calling this method.
                HttpWebRequest WebReq = (HttpWebRequest)WebRequest.Create("http://" + main.IPAdress + "/cgi-bin/cmd/encoder?GET_IVS_MSG=OC,3");
                WebReq.Credentials = new NetworkCredential(main.Loginuser, main.Loginpassword);
                WebReq.Method = "GET";
                // Bounds the wait in GetResponse to 3000 ms; an unreachable address ends in the
                // catch below.
                WebReq.Timeout = 3000;
                using (HttpWebResponse WebResp = WebReq.GetResponse() as HttpWebResponse)
                {
                    Label_Connection.Content = "Camera connected";
                    // The answer is an endless stream: abort instead of reading it to its end.
                    WebReq.Abort();
                }
            }
            catch (Exception ex)
            {
                // The exception message is the only failure detail shown, and the exception is not
                // passed on to the caller.
                Label_Connection.Content = ex.Message;
                Show();
            }
        }
        private void Button_Click_Save(object sender, RoutedEventArgs e)
        {
            PeopleCounterLiteMain main = (PeopleCounterLiteMain)Owner;
            Properties.Settings.Default.IpAddress = TextBox_IpAddress.Text;
            Properties.Settings.Default.User = TextBox_User.Text;
            Properties.Settings.Default.Password = TextBox_Password.Text;
            Properties.Settings.Default.VisitorCountString = TextBox_VisitorCountString.Text;
            Properties.Settings.Default.CurrentOccupancyString = TextBox_CurrentOccupancyString.Text;
            main.IPAdress = TextBox_IpAddress.Text;
            main.Loginuser = TextBox_User.Text;
            main.Loginpassword = TextBox_Password.Text;
            main.VisitorCountString = TextBox_VisitorCountString.Text;
            main.CurrentOccupancyString = TextBox_CurrentOccupancyString.Text;
            main.MainVCstring.Content = main.VisitorCountString;
            main.MainCOstring.Content = main.CurrentOccupancyString;
            // Occupancy changes only when the text parses as an int: "12" sets AdjustCO,
            // CurrentOccupancy and the stored number to 12, while "12a" or an empty box leaves
            // them unchanged even though the other settings are still saved.
            int adjust;
            if (int.TryParse(TextBox_CurrentOccupancy.Text, out adjust))
            {
                main.AdjustCO = adjust;
                main.CurrentOccupancy = main.AdjustCO;
                main.MainCONum.Content = main.CurrentOccupancy;
                Properties.Settings.Default.CurrentOccupancyNum = main.CurrentOccupancy;
            }
            // Persists the values set above so SettingWindow_OnLoaded shows them next time.
            Properties.Settings.Default.Save();

            // A failed check only updates the label and shows the window; the counting restart
            // below still runs.
            CheckConnection();
            // A null or already finished thread is not aborted.
            if (main.sample != null && main.sample.IsAlive)
            {
                main.sample.Abort();
            }
            main.PeopleCountFunction();
        }
    }
}
