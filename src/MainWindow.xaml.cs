/*
 * Drives a topmost registration window whose tab control moves between login, license-file,
 * deregistration, MAC address and account-info pages, with the first page picked from the shared
 * app mode. Click handlers copy input onto the shared WebActivation object, disable the triggering
 * buttons and then call its register or deregister method. The public success and failure methods
 * re-enable those buttons and, on success, move to a result tab. When remember is on, email,
 * password and device name go to user settings, with the password encrypted per user through DPAPI
 * and decrypted again at startup.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using Serilog;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace QuaviNo 
{
 /// <summary>
 /// Interaction logic for MainWindow.xaml
 /// </summary>
 public partial class MainWindow : Window
 {
  /// <summary>
  /// Used only by DecryptLegacyCipherText, which hashes it into the TripleDES key.
  /// </summary>
  private const string SecurityKey = "<security-key-placeholder>";
    public string AppName { get; set; }
    public string AppTitle { get; set; } = "QuaviNo";
    /// <summary>
    /// Assigned before the mode switch because the INFO branch calls UpdateInfoText, which reads
    /// it.
    /// </summary>
    private readonly WebActivation wa;

  public MainWindow() {

        SharedData data = SharedData.Instance;
        AppName = data.pluginName;

        this.InitializeComponent();

        // Hide debug button
        DebugButton.Visibility=Visibility.Hidden;

        wa = WebActivation.Instance;
        wa.PassWindow(this);

        // Tab indices used across this class: 0 login, 1 license file, 2 deregister, 3 debug, 4
        // login success, 5 deregister success, 6 MAC, 7 license-file success, 8 info.
        switch (data.appMode) {
        case SharedData.AppMode.REGISTRATION:

            if(Properties.Settings.Default.remember)
            {
                EmailTextField.Text = Properties.Settings.Default.email;
                // A stored value that is not Base64, or that neither decryption path can read,
                // throws here and leaves the password box empty rather than stopping the window.
                try
                {
                    PasswordTextField.Password =
                        DecryptCipherTextToPlainText(Properties.Settings.Default.password);
                }
                catch (Exception)
                {
                    //don't care
                }

                // if name was stored then get it otherwise get the device name
                var deviceName = Properties.Settings.Default.device_name;
                // An empty stored name falls back to the machine's host name, so the field is
                // never left blank after a remembered login.
                ComputerNameTextField.Text = !deviceName.Equals("") ? deviceName : Dns.GetHostName();

                RememberButton.IsChecked = true;

            }
            else
            {
                ComputerNameTextField.Text = Dns.GetHostName();
                RememberButton.IsChecked = false;
            }

            // The tab change is queued on the dispatcher, so it runs after the constructor returns
            // instead of while the window is still being built.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                    Tabs.SelectedIndex = 0;
            }));
            break;
        case SharedData.AppMode.DEREGISTRATION:
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Tabs.SelectedIndex = 2;
            }));
            break;
        case SharedData.AppMode.MAC:
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Tabs.SelectedIndex = 6;
            }));
            MacTextField.Text = SharedData.GetMacAddressesHex();
            break;
        case SharedData.AppMode.INFO:
            Dispatcher.BeginInvoke(new Action(() =>
                {
                    Tabs.SelectedIndex = 8;
                }
            ));
            UpdateInfoText();
            break;
        default:
            break;
        }

    // Set after the mode setup; Window_Deactivated sets it again whenever focus leaves.
    Topmost = true;
  }

  private void Window_Loaded(object sender, RoutedEventArgs e) {
  }

  // Always keep the registration window on top
  private void Window_Deactivated(object sender, EventArgs e) {
    Topmost = true;
    // Takes focus back each time another window becomes active.
    Activate();
  }

   private void DragWindow(object sender, MouseButtonEventArgs e)
   {
       DragMove();
   }

   private void TogglePasswordButton_Click(object sender, RoutedEventArgs e)
   {
       // The masked and plain boxes swap visibility, and the newly shown one receives the other's
       // text so no typed characters are lost.
       if (PasswordTextField.Visibility == Visibility.Visible)
       {
           PasswordTextField.Visibility = Visibility.Hidden;
           PasswordRevealedTextField.Visibility = Visibility.Visible;
           PasswordRevealedTextField.Text = PasswordTextField.Password;
       }
       else
       {
           PasswordTextField.Visibility = Visibility.Visible;
           PasswordRevealedTextField.Visibility = Visibility.Hidden;
           PasswordTextField.Password = PasswordRevealedTextField.Text;
       }
   }

   /// <summary>
   /// The hidden box may hold stale text, so whichever box is currently visible is the source of
   /// the password.
   /// </summary>
   private string GetPassword()
   {
       if (PasswordTextField.Visibility == Visibility.Visible)
       {
           return PasswordTextField.Password;
       }

       return PasswordRevealedTextField.Text;
   }

   private void UseFkvClick(object sender, RoutedEventArgs e) {

    Dispatcher.BeginInvoke(new Action(() =>
    {
        Tabs.SelectedIndex = 1;
    }));
  }

  private void UseLoginClick(object sender, RoutedEventArgs e) {

    Dispatcher.BeginInvoke(new Action(() =>
    {
        Tabs.SelectedIndex = 0;
    }));
  }

  private void Debug_Page(object sender, RoutedEventArgs e) {

    Dispatcher.BeginInvoke(new Action(() =>
    {
        Tabs.SelectedIndex = 3;
    }));
  }

  private void LoginRegister_Page(object sender, RoutedEventArgs e) {

     Dispatcher.BeginInvoke(new Action(() => {

        Tabs.SelectedIndex = 0;
     }));
  }

  private void FkvRegister_Page(object sender, RoutedEventArgs e) {

     Dispatcher.BeginInvoke(new Action(() => {

        Tabs.SelectedIndex = 1;
     }));
  }

  private void Deregister_Page(object sender, RoutedEventArgs e) {

     Dispatcher.BeginInvoke(new Action(() => {

        Tabs.SelectedIndex = 2;
     }));
  }

  private void Info_Page(object sender, RoutedEventArgs e) {

    Dispatcher.BeginInvoke(new Action(() => { Tabs.SelectedIndex = 8; }));
    UpdateInfoText();
  }

  /// <summary>
  /// Labels are only refreshed when GatherInfo returns true; otherwise they keep their earlier
  /// content. The addons text is wrapped in a TextBlock so a long list wraps inside the label.
  /// </summary>
  private void UpdateInfoText() {

    if(wa.GatherInfo())
    {
        InfoNameTextField.Content = wa.GetUserName();
        InfoCompanyTextField.Content = wa.GetUserCompany();
        InfoLicenseTypeTextField.Content = wa.GetUserLicenseType();
        InfoLicenseIdTextField.Content = wa.GetUserPaymentID();
        TextBlock InfoAddonsTextFieldBlock = new TextBlock();
        InfoAddonsTextFieldBlock.Text = wa.GetUserAddons();
        InfoAddonsTextFieldBlock.TextWrapping = TextWrapping.Wrap;
        InfoAddonsTextFieldBlock.TextAlignment = TextAlignment.Left;
        InfoAddonsTextField.Content = InfoAddonsTextFieldBlock;
    }
  }

  /// <summary>
  /// Undoes the disabling done by LoginButton_Click and FkvButton_Click without changing the tab.
  /// </summary>
  public void ActivationFailed()
  {
      LoginRegisterButton.IsEnabled = true;
      LoginRegisterButton.Opacity = 1;

      FkvRegisterButton.IsEnabled = true;
      FkvRegisterButton.Opacity = 1;

      FkvPageButton.IsEnabled = true;
      LoginPageButton.IsEnabled = true;

  }

  public void DeactivationFailed()
  {
      DeregisterButton.IsEnabled = true;
      DeregisterButton.Opacity = 1;
  }

  public void ActivationSuccess() {

      LoginRegisterButton.IsEnabled = true;
      LoginRegisterButton.Opacity = 1;

      FkvRegisterButton.IsEnabled = true;
      FkvRegisterButton.Opacity = 1;

      FkvPageButton.IsEnabled = true;
      LoginPageButton.IsEnabled = true;

      Dispatcher.BeginInvoke(new Action(() =>
      {
          Tabs.SelectedIndex = 4;
      }));
  }

    public void FkvActivationSuccess()
    {

        LoginRegisterButton.IsEnabled = true;
        LoginRegisterButton.Opacity = 1;

        FkvRegisterButton.IsEnabled = true;
        FkvRegisterButton.Opacity = 1;

        FkvPageButton.IsEnabled = true;
        LoginPageButton.IsEnabled = true;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            Tabs.SelectedIndex = 7;
        }));
    }

  public void DeactivationSuccess() {

       DeregisterButton.IsEnabled = true;
       DeregisterButton.Opacity = 1;

       Dispatcher.BeginInvoke(new Action(() =>
       {
           Tabs.SelectedIndex = 5;
       }));
  }

  private void LoginButton_Click(object sender, RoutedEventArgs e) {

    if(EmailTextField.Text.Equals("") || GetPassword().Equals("")) {

        FailedWindow failedWindow = new FailedWindow();
        // Puts the dialog a fifth of the way down and centered horizontally; with Left 100, Width
        // 600 and a 300-wide dialog, Left becomes 100 + (300 - 150) = 250.
        failedWindow.Top = Top + (Height / 5);
        failedWindow.Left = Left + (Width / 2 - failedWindow.Width / 2);

        failedWindow.ActivateMode();
        failedWindow.setMessage("To activate enter your email and password.");
        failedWindow.ShowDialog();

        return;
    }

    // IsChecked is a nullable bool, so an indeterminate state counts as unchecked and clears the
    // stored values.
    if (RememberButton.IsChecked == true)
    {

        Properties.Settings.Default.remember = true;
        Properties.Settings.Default.email = EmailTextField.Text;
        Properties.Settings.Default.password = EncryptPlainTextToCipherText(GetPassword());
        Properties.Settings.Default.device_name = ComputerNameTextField.Text;
    }
    else
    {
        Properties.Settings.Default.remember = false;
        Properties.Settings.Default.email = "";
        Properties.Settings.Default.password = "";
        Properties.Settings.Default.device_name = "";
    }

    // Without Save the changes last only for this session.
    Properties.Settings.Default.Save();

    // The credentials must be set before LoginRegister is called, since that call takes no
    // arguments.
    wa.regEmail = EmailTextField.Text;
    wa.regPassword = GetPassword();
    wa.regComputerName = ComputerNameTextField.Text;

    // Disabling stops repeat submits until one of the public result methods re-enables the
    // buttons.
    LoginRegisterButton.IsEnabled = false;
    LoginRegisterButton.Opacity = .5;
    FkvPageButton.IsEnabled = false;

    wa.LoginRegister();
  }

  private void FkvButton_Click(object sender, RoutedEventArgs e) {

    Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
    dlg.DefaultExt = ".fkv";
    dlg.Filter = "FKV files|*.fkv";
    dlg.Multiselect = false;
    dlg.Title = "Load Registration File";

    bool? result = dlg.ShowDialog();

    // Cancel returns false and leaves every field and button unchanged.
    if (result == false) {
        return;
    }

    if (!File.Exists(dlg.FileName)) {
        return;
    }

    // The chosen path is handed over through a property, as FkvRegister takes no arguments.
    wa.legacyFkvPath = dlg.FileName;

    FkvRegisterButton.IsEnabled = false;
    FkvRegisterButton.Opacity = .5;
    LoginPageButton.IsEnabled = false;

    wa.FkvRegister();
  }

  private void DeregisterButton_Click(object sender, RoutedEventArgs e) {

    // Re-enabled by DeactivationSuccess or DeactivationFailed.
    DeregisterButton.IsEnabled = false;
    DeregisterButton.Opacity = .5;

    wa.Deregister();
  }

  private void MakeButton_Click(object sender, RoutedEventArgs e)
  {
      new Process
      {
          StartInfo = new ProcessStartInfo("https://www.norbebex.example/Account/Register")
          {
              UseShellExecute = true
          }
      }.Start();
  }

  private void debugPulseButton_Click(object sender, RoutedEventArgs e) {
     // A pulse name shorter than two characters is replaced by a fixed name before Pulse runs.
     if(wa.pulseFileName.Length < 2) {
        wa.pulseFileName = "FC12345";
     }
     wa.Pulse();
  }

  private void closeButton_Click(object sender, RoutedEventArgs e) {
    // Buffered log events are written out before shutdown, and the process exits with the code
    // held by the activation object.
    Log.CloseAndFlush();
    Application.Current.Shutdown(wa.mExitCode);
  }

    private void CheckBox_Checked(object sender, RoutedEventArgs e)
    {

    }

    public static string EncryptPlainTextToCipherText(string PlainText)
    {
        byte[] MessageBytes = UTF8Encoding.UTF8.GetBytes(PlainText);
        // Because of the CurrentUser scope, only the same Windows user can decrypt the result;
        // Base64 makes the bytes storable as a settings string.
        byte[] CipherBytes = ProtectedData.Protect(MessageBytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(CipherBytes, 0, CipherBytes.Length);
    }

    /// <summary>
    /// Tries DPAPI first, and only a CryptographicException sends the bytes to the TripleDES path.
    /// A FormatException from bad Base64 is not caught here.
    /// </summary>
    public static string DecryptCipherTextToPlainText(string CipherText)
    {
        byte[] MessageBytes = Convert.FromBase64String(CipherText);
        try
        {
            byte[] PlainBytes = ProtectedData.Unprotect(MessageBytes, null, DataProtectionScope.CurrentUser);
            return UTF8Encoding.UTF8.GetString(PlainBytes);
        }
        catch (CryptographicException)
        {
            // Values stored by earlier versions use the previous format
            return DecryptLegacyCipherText(MessageBytes);
        }
    }

    /// <summary>
    /// The MD5 hash of SecurityKey gives a 16-byte value, which TripleDES takes as its key. The
    /// data is then decrypted in ECB mode with PKCS7 padding removed. Bad padding throws up to the
    /// caller.
    /// </summary>
    private static string DecryptLegacyCipherText(byte[] MessageBytes)
    {
        MD5CryptoServiceProvider HashProvider = new MD5CryptoServiceProvider();
        byte[] TDESKey = HashProvider.ComputeHash(UTF8Encoding.UTF8.GetBytes(SecurityKey));
        HashProvider.Clear();
        TripleDESCryptoServiceProvider TDESAlgorithm = new TripleDESCryptoServiceProvider
                                                       {
                                                           Key = TDESKey,
                                                           Mode = CipherMode.ECB,
                                                           Padding = PaddingMode.PKCS7
                                                       };
        byte[] PlainBytes = TDESAlgorithm.CreateDecryptor().TransformFinalBlock(MessageBytes, 0, MessageBytes.Length);
        TDESAlgorithm.Clear();
        return UTF8Encoding.UTF8.GetString(PlainBytes);
    }

    /// <summary>
    /// Copies exactly what the MAC field shows, including any manual edits.
    /// </summary>
    private void CopyMacAddress(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(MacTextField.Text);
    }

    private void catchSpacePreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Marking Space handled in the preview stage stops the key from reaching the control, so
        // no space is entered.
        if (e.Key == Key.Space)
        {
            e.Handled = true;
        }
    }
   }
}
