/*
 * Handles the register, deregister, info and pulse jobs through one singleton. Each request goes
 * through Post, which adds the shared fields and returns the reply text or null. The async void
 * handlers then parse the reply with FKVFile, write or delete the licence file under MonkeyDir,
 * set mExitCode and report to the window given through PassWindow. Every handler except Pulse
 * needs that window to have been passed in. GatherInfo loads the licence file into info, which the
 * GetUser methods read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using QuaviNo.Download;

namespace QuaviNo
{
    public class WebActivation
    {
        public static WebActivation Instance { get; } = new WebActivation();

        private static readonly HttpClient client = new HttpClient();

        private MainWindow? window;
        /// <summary>
        /// Filled by GatherInfo; the GetUser methods dereference it and throw unless GatherInfo has
        /// first returned true.
        /// </summary>
        private FKVFile? info;

        public string regEmail = "";
        public string regPassword = "";
        public string regComputerName = "";
        public string legacyFkvPath = "";
        public string pulseFileName = "";
        public string pulseMessage = "";

        /// <summary>
        /// Zero after a successful activation or deactivation, one after a failure.
        /// </summary>
        public int mExitCode = 0;

        public void PassWindow(MainWindow window)
        {
            this.window = window;
        }

        /// <summary>
        /// Finds the first opening tag without attributes by ordinal search and returns the text up
        /// to the next matching closing tag; for example, key in &lt;key&gt;A1&lt;/key&gt; gives
        /// A1. A missing opening or closing tag gives an empty string.
        /// </summary>
        public static string GetXmlElementContents(string element, string text)
        {
            string openTag = "<" + element + ">";
            int start = text.IndexOf(openTag, StringComparison.Ordinal);
            if (start < 0)
            {
                return "";
            }

            start += openTag.Length;
            int end = text.IndexOf("</" + element + ">", start, StringComparison.Ordinal);
            if (end < 0)
            {
                return "";
            }

            return text.Substring(start, end - start);
        }

        /// <summary>
        /// Returns the part before the first » mark, or the whole tag when there is no mark.
        /// </summary>
        public static string GetSoftwareId(string softwareTag)
        {
            int index = softwareTag.IndexOf('»');
            return index < 0 ? softwareTag : softwareTag.Substring(0, index);
        }

        private static string GetLicenceFilePath()
        {
            SharedData shared = SharedData.Instance;
            return Path.Combine(shared.MonkeyDir, shared.pluginName + ".fkv");
        }

        /// <summary>
        /// Marks the record as validated, and as addon-validated only when it carries an addon key,
        /// then writes its text form to the licence file, creating MonkeyDir first if needed.
        /// </summary>
        private void SaveActivation(FKVFile fkv)
        {
            fkv.isValidated = true;
            fkv.isAddonValidated = fkv.addon_key.Length > 0;
            Directory.CreateDirectory(SharedData.Instance.MonkeyDir);
            File.WriteAllText(GetLicenceFilePath(), fkv.ToString());
            mExitCode = 0;
        }

        /// <summary>
        /// Adds the fields that every request carries, as XMLDownloader.GetProfileXMLs sends them,
        /// and returns the reply text, or null when the request fails.
        /// </summary>
        private static async Task<string?> Post(Dictionary<string, string> requestStrings)
        {
            try
            {
                // Add throws on a key the caller already set, and the catch below turns that into
                // a null reply, so callers must not pass these three fields.
                requestStrings.Add("software_id", "3");
                requestStrings.Add("version_number", "1");
                requestStrings.Add("mac_address", Downloader.GetMacAddresses());

                var content = new FormUrlEncodedContent(requestStrings);

                // PostAsync does not throw on an error status, so the body of an error response is
                // returned like any other reply.
                return await (await client.PostAsync(SharedData.Instance.serverURL + "/Version.aspx", content)).Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                Serilog.Log.Logger.Error("Request " + requestStrings["event_name"] + " failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Succeeds only when the reply parses to a record with a non-empty key and a software tag;
        /// a reply with too few message fields leaves the tag null and counts as a failure.
        /// </summary>
        public async void LoginRegister()
        {
            string? response = await Post(new Dictionary<string, string>
                {
                    {"event_name", "LOGIN_REGISTER"},
                    {"event_data", regComputerName},
                    {"customer_name", regEmail},
                    {"password", regPassword}
                });

            FKVFile? fkv = response == null ? null : FKVFile.InitWithResponse(response);

            if (fkv != null && fkv.key.Length > 0 && fkv.softwareTag != null)
            {
                SaveActivation(fkv);
                window!.ActivationSuccess();
            }
            else
            {
                ActivationFailed(response);
            }
        }

        /// <summary>
        /// Reads the older licence file. Success needs the server's reply to parse to a record
        /// equal to this one, and it is this local record, not the reply, that gets saved.
        /// </summary>
        public async void FkvRegister()
        {
            FKVFile fkv = FKVFile.InitWithFileContents(File.ReadAllText(legacyFkvPath));
            fkv.SetFilePath(legacyFkvPath);

            string? response = await Post(new Dictionary<string, string>
                {
                    {"event_name", "FKV_REGISTER"},
                    {"event_data", fkv.paymentId},
                    {"customer_name", fkv.name},
                    {"key", fkv.key}
                });

            if (response != null && fkv.Equals(FKVFile.InitWithResponse(response)))
            {
                SaveActivation(fkv);
                window!.FkvActivationSuccess();
            }
            else
            {
                ActivationFailed(response);
            }
        }

        /// <summary>
        /// Chooses the message: no reply means no connection; otherwise the reply's error text is
        /// used, or a generic failure when that text is empty.
        /// </summary>
        private void ActivationFailed(string? response)
        {
            string message = "Failed to connect to server.";
            if (response != null)
            {
                message = GetXmlElementContents("error", response);
                if (message.Length == 0)
                {
                    message = "Activation failed.";
                }
            }

            mExitCode = 1;
            ShowFailedWindow(message, true);
            window!.ActivationFailed();
        }

        public async void Deregister()
        {
            string licenceFilePath = GetLicenceFilePath();
            string message = "This device is not activated.";

            // Without a licence file nothing is sent, and the not-activated message is shown.
            if (File.Exists(licenceFilePath))
            {
                FKVFile fkv = FKVFile.InitWithFileContents(File.ReadAllText(licenceFilePath));

                string? response = await Post(new Dictionary<string, string>
                    {
                        {"event_name", "DEREGISTER"},
                        {"event_data", fkv.paymentId},
                        {"customer_name", fkv.name},
                        {"key", fkv.key}
                    });

                // Any reply without an error element counts as success and removes the licence
                // file.
                if (response != null && !response.Contains("<error>", StringComparison.Ordinal))
                {
                    File.Delete(licenceFilePath);
                    mExitCode = 0;
                    window!.DeactivationSuccess();
                    return;
                }

                message = response == null ? "Failed to connect to server." : GetXmlElementContents("error", response);
            }

            mExitCode = 1;
            ShowFailedWindow(message, false);
            window!.DeactivationFailed();
        }

        /// <summary>
        /// Places the dialog one fifth down the window and centred across it. For example, a window
        /// at Left 100 and Width 800 with a 400-wide dialog puts the dialog at Left 300. ShowDialog
        /// blocks until the dialog closes.
        /// </summary>
        private void ShowFailedWindow(string message, bool activateMode)
        {
            // Placed over the window as MainWindow.LoginButton_Click places it.
            FailedWindow failedWindow = new FailedWindow();
            failedWindow.Top = window!.Top + (window.Height / 5);
            failedWindow.Left = window.Left + (window.Width / 2 - failedWindow.Width / 2);

            if (activateMode)
            {
                failedWindow.ActivateMode();
            }
            failedWindow.setMessage(message);
            failedWindow.ShowDialog();
        }

        /// <summary>
        /// Returns false and leaves info unchanged when there is no licence file.
        /// </summary>
        public bool GatherInfo()
        {
            string licenceFilePath = GetLicenceFilePath();
            if (!File.Exists(licenceFilePath))
            {
                return false;
            }

            info = FKVFile.InitWithFileContents(File.ReadAllText(licenceFilePath));
            return true;
        }

        public string GetUserName()
        {
            return info!.name;
        }

        public string GetUserCompany()
        {
            return info!.company;
        }

        /// <summary>
        /// The licence type is the software ID, which is the software tag cut at its » mark.
        /// </summary>
        public string GetUserLicenseType()
        {
            return info!.softwareId;
        }

        public string GetUserPaymentID()
        {
            return info!.paymentId;
        }

        public string GetUserAddons()
        {
            return info!.addons;
        }

        public async void Pulse()
        {
            string? response = await Post(new Dictionary<string, string>
                {
                    {"event_name", "PULSE"},
                    {"event_data", pulseFileName},
                    {"customer_name", ""}
                });

            // A missing reply, or a reply without a message element, gives an empty message and no
            // popup.
            pulseMessage = response == null ? "" : GetXmlElementContents("message", response);

            if (pulseMessage.Length > 0)
            {
                new PopupWindow().Show();
            }
            else if (window == null)
            {
                // Started by the pulse word: no window is open to end the program.
                Application.Current.Shutdown();
            }
        }
    }
}
