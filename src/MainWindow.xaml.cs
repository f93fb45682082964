/*
 * Runs a tab-based certificate wizard. The user enters an identifier, a new
 * CommunicationCertificate produces a signing request and a private key PEM, and the request is
 * saved to disk. A signed certificate file is then loaded and paired with that key, added to the
 * current user's stores, and can be exported as a password-protected PFX. Each page is a TabItem
 * chosen through SelectPage, and _currentStep lets the help pages return to the step they were
 * opened from. _pointOfNoReturn decides whether closing asks for confirmation, and every message
 * goes through ShowInfoBox and HideInfoBox.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AppUI.Utilities;
using Microsoft.Win32;

namespace AppUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Last page selected with setCurrent true. The close confirmation page is selected with
        /// false, so its Cancel button returns here rather than to itself.
        /// </summary>
        private TabItem _currentPage;
        /// <summary>
        /// Main step reached: 1 after the welcome page, 2 after generation, 3 after the request is
        /// saved, 4 after the certificate is loaded, 5 after it is stored. The help pages' back
        /// buttons switch on it.
        /// </summary>
        private int _currentStep;
        /// <summary>
        /// Set when the key and request are generated and cleared when the certificate is stored or
        /// exported. While it is true, CloseApp_Btn_Click shows the confirmation page instead of
        /// shutting down.
        /// </summary>
        private bool _pointOfNoReturn;
        /// <summary>
        /// Replaced on every successful generate click. It is later given the loaded certificate
        /// through CreateCert, and the store and export steps use it.
        /// </summary>
        private CommunicationCertificate _userCert;
        private string _csrFileContent;
        /// <summary>
        /// Private key PEM taken at generation time and handed back to CreateCert together with the
        /// loaded certificate text.
        /// </summary>
        private string _pkFileContent;
        private string _cerFileContent;

        /// <summary>
        /// When the process is elevated, the warning uses the "noadmin" kind, which shows no
        /// animation and tints the main border. The border tint is never reset by HideInfoBox.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            SelectPage(WelcomePage, true);
            if (IsRunAsAdmin())
            {
                ShowInfoBox("noadmin", "Kreator należy uruchomić bez uprawnień administratora, ponieważ certyfikat trafia do magazynu bieżącego użytkownika", false);
            }
        }

        private void WelcomePage_StartButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears any message from the welcome page, including the elevated-rights warning
            // text, before step 1 begins.
            HideInfoBox();
            SelectPage(GenerateCsrPage, true);
            _currentStep = 1;
        }

        private void GenerateCsrPage_GenerateButton_Click(object sender, RoutedEventArgs e)
        {
            HideInfoBox();
            // An empty value or one made only of spaces is rejected here, so the trimmed common
            // name below is never empty.
            if (string.IsNullOrWhiteSpace(CertCommonName.Text))
            {
                ShowInfoBox("error", "Nie podano Identyfikatora użytkownika RalmeLin Biznes", true);
                return;
            }

            try
            {
                // A new instance is created on each click, so generating again replaces the
                // earlier request and key text.
                _userCert = new CommunicationCertificate(2048);
                // The request is shown in CertCSR and kept for the save step. The name is trimmed,
                // so leading and trailing spaces never reach the request.
                _csrFileContent = CertCSR.Text = _userCert.PrepareCsr(CertCommonName.Text.Trim());
                _pkFileContent = _userCert.GetPrivateKeyPem();
                // From here, closing the window asks for confirmation, because the key text exists
                // only in this window's fields until the certificate is stored.
                _pointOfNoReturn = true;
                SelectPage(SaveCsrPage, true);
                _currentStep = 2;
            }
            catch
            {
                // Any exception during generation keeps the user on this page, and the step stays
                // at 1.
                ShowInfoBox("error", "Nie udało się wygenerować żądania padpisania certyfikatu", true);
            }
        }

        private void GenerateCsrPage_ShowMeHow_Click(object sender, RoutedEventArgs e)
        {
            HideInfoBox();
            SelectPage(ShowMeHowToGetIdPage, true);
        }

        private void ShowMeHowToGetIdPage_BackToGenerateCsrButton_Click(object sender, RoutedEventArgs e)
        {
            HideInfoBox();
            SelectPage(GenerateCsrPage, true);
        }

        private void SaveCsrPage_SaveButton_Click(object sender, RoutedEventArgs e)
        {
            DateTime now = DateTime.Now;
            string commonName = CertCommonName.Text.Trim();
            // For the name "user1" the default is "user1_", then 17 digits (year through
            // milliseconds), then ".csr". A blank name falls back to "cert_request".
            string defaultFileName = (string.IsNullOrEmpty(commonName) ? "cert_request" : commonName) + "_" + now.ToString("yyyyMMddHHmmssfff") + ".csr";

            var dialog = new SaveFileDialog
            {
                DefaultExt = ".csr",
                Filter = "Żądanie wydania certyfikatu (*.csr)|*.csr|Wszystkie pliki (*.*)|*.*",
                Title = "Żądanie wydania certyfikatu komunikacyjnego",
                AddExtension = true,
                CheckPathExists = true,
                FileName = defaultFileName
            };

            // ShowDialog returns a nullable bool, so both cancel (false) and null leave the wizard
            // on this page.
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // The wizard advances to step 3 only after the write succeeds. A write failure
                    // keeps step 2 and shows an error.
                    FileHelper.WriteTextToFile(dialog.FileName, _csrFileContent);
                    SelectPage(LoadCerPage, true);
                    _currentStep = 3;
                }
                catch
                {
                    ShowInfoBox("error", "Nie udało się zapisać pliku CSR na dysku", true);
                }
            }
        }

        private void SaveCsrPage_ShowMeHow_Click(object sender, RoutedEventArgs e)
        {
            HideInfoBox();
            SelectPage(ShowMeHowToSignCertPage1, true);
        }

        private void LoadCerPage_GenerateButton_Click(object sender, RoutedEventArgs e)
        {
            HideInfoBox();
            // An empty box gives null; otherwise the trimmed text is passed to CreateCert as the
            // friendly name.
            string friendlyName = !string.IsNullOrEmpty(CertFriendlyName.Text) ? CertFriendlyName.Text.Trim() : null;

            var dialog = new OpenFileDialog
            {
                DefaultExt = ".cer",
                Filter = "Certyfikaty (*.cer, *.crt, *.pem)|*.cer;*.crt;*.pem|Wszystkie pliki (*.*)|*.*",
                Title = "Certyfikat komunikacyjny",
                Multiselect = false
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    _cerFileContent = FileHelper.ReadTextFromFile(dialog.FileName);
                    // Files longer than 10000 bytes are refused, the step stays at 3, and
                    // CreateCert is not reached.
                    if (new FileInfo(dialog.FileName).Length > 10000L)
                    {
                        ShowInfoBox("error", "Plik certyfikatu zbyt duży", true);
                        return;
                    }

                    // Combines the loaded certificate text with the key PEM saved at generation.
                    // The thumbprint is displayed so the user can check the result on the next
                    // page.
                    _userCert.CreateCert(_cerFileContent, _pkFileContent, friendlyName);
                    CertThumbprint.Text = _userCert.GetCertyficateThumbprint();
                    SelectPage(AddCertToStorePage, true);
                    _currentStep = 4;
                }
                catch (CryptographicUnexpectedOperationException)
                {
                    // This catch must come before the general one, because
                    // CryptographicUnexpectedOperationException derives from Exception. Any other
                    // failure, including a read error, reports an invalid file instead.
                    ShowInfoBox("error", "Wskazano nieprawidłowy certyfikat", true);
                }
                catch (Exception)
                {
                    ShowInfoBox("error", "Wskazano nieprawidłowy plik", true);
                }
            }
        }

        private void LoadCerPage_ShowMeHow_Click(object sender, RoutedEventArgs e)
        {
            HideInfoBox();
            SelectPage(ShowMeHowToSignCertPage1, true);
        }

        private void ShowMeHowToSignCertPage1_GoToPage2_Click(object sender, RoutedEventArgs e)
        {
            SelectPage(ShowMeHowToSignCertPage2, true);
        }

        private void ShowMeHowToSignCertPage2_GoToPage3_Click(object sender, RoutedEventArgs e)
        {
            SelectPage(ShowMeHowToSignCertPage3, true);
        }

        private void ShowMeHowToSignCertPage3_GoToPage4_Click(object sender, RoutedEventArgs e)
        {
            SelectPage(ShowMeHowToSignCertPage4, true);
        }

        private void ShowMeHowToSignCertPage4_GoToPage5_Click(object sender, RoutedEventArgs e)
        {
            SelectPage(ShowMeHowToSignCertPage5, true);
        }

        private void ShowMeHowToSignCertPage5_BackToStepPage_Click(object sender, RoutedEventArgs e)
        {
            // These help pages are reached only from steps 2 and 3. For any other value the switch
            // does nothing, and the help page stays shown.
            switch (_currentStep)
            {
                case 2:
                    SelectPage(SaveCsrPage, true);
                    break;
                case 3:
                    SelectPage(LoadCerPage, true);
                    break;
            }
        }

        private void AddCertToStorePage_AddCertToStore_Click(object sender, RoutedEventArgs e)
        {
            HideInfoBox();
            // _userCert remains null until a CommunicationCertificate has been constructed in the
            // generate step.
            if (_userCert == null)
            {
                ShowInfoBox("error", "Certyfikat nie jest gotowy", true);
                return;
            }

            try
            {
                // The root certificate is added first. If it throws, the user certificate is never
                // added to My, and the step stays at 4.
                _userCert.AddRootCertToStore(StoreLocation.CurrentUser);
                _userCert.AddCertToStore(StoreName.My, StoreLocation.CurrentUser);
                ShowInfoBox("info", "Dodano certyfikat komunikacyjny do magazynu bieżącego użytkownika", true);
                // After storing, closing the window no longer asks for confirmation.
                _pointOfNoReturn = false;
                SelectPage(SaveCertPage, true);
                _currentStep = 5;
            }
            catch (CryptographicException ex)
            {
                // Cryptographic errors show their own message. Any other exception gets the fixed
                // key-pairing message.
                ShowInfoBox("error", ex.Message, true);
            }
            catch (Exception)
            {
                ShowInfoBox("error", "Certyfikat nie został połączony z kluczem prywatnym", true);
            }
        }

        private void AddCertToStorePage_ShowMeHow_Click(object sender, RoutedEventArgs e)
        {
            HideInfoBox();
            SelectPage(ShowMeHowToConfigCertPage1, true);
        }

        private void ShowMeHowToConfigCertPage1_GoToPage2_Click(object sender, RoutedEventArgs e)
        {
            SelectPage(ShowMeHowToConfigCertPage2, true);
        }

        private void ShowMeHowToConfigCertPage2_BackToSaveCertButton_Click(object sender, RoutedEventArgs e)
        {
            // The configuration help is opened only from steps 4 and 5. Other values leave the
            // help page shown.
            switch (_currentStep)
            {
                case 4:
                    SelectPage(AddCertToStorePage, true);
                    break;
                case 5:
                    SelectPage(SaveCertPage, true);
                    break;
            }
        }

        private void SaveCertPage_SaveCertToDisk_Click(object sender, RoutedEventArgs e)
        {
            HideInfoBox();
            if (_userCert == null)
            {
                ShowInfoBox("error", "Certyfikat nie jest gotowy", true);
                return;
            }

            // An empty password is refused before any export. The text is passed as typed, without
            // trimming.
            if (string.IsNullOrEmpty(CertPswd.Text))
            {
                ShowInfoBox("error", "Do wygenerowania pliku PFX niezbędne jest hasło", true);
                return;
            }

            try
            {
                DateTime now = DateTime.Now;
                // The bytes are produced before the dialog opens, so an export failure is reported
                // without asking the user for a path.
                byte[] certBytes = _userCert.GetCertAsBytes(CertPswd.Text);
                string commonName = CertCommonName.Text.Trim();
                // Uses the same naming pattern as the request file, with the fallback
                // "communication_certificate" and the ".pfx" extension.
                string defaultFileName = (string.IsNullOrEmpty(commonName) ? "communication_certificate" : commonName) + "_" + now.ToString("yyyyMMddHHmmssfff") + ".pfx";

                var dialog = new SaveFileDialog
                {
                    DefaultExt = ".pfx",
                    Filter = "Certyfikat komunikacyjny (*.pfx)|*.pfx|Wszystkie pliki (*.*)|*.*",
                    Title = "Certyfikat komunikacyjny x509",
                    AddExtension = true,
                    CheckPathExists = true,
                    FileName = defaultFileName
                };

                if (dialog.ShowDialog() == true)
                {
                    // The success message includes the chosen path. Cancelling the dialog writes
                    // nothing and shows no message.
                    FileHelper.CreateNewFileAndWriteTextUsingStream(dialog.FileName, certBytes);
                    ShowInfoBox("info", "Zapisano certyfikat " + dialog.FileName, true);
                    _pointOfNoReturn = false;
                }
            }
            catch (Exception)
            {
                ShowInfoBox("error", "Certyfikat nie został połączony z kluczem prywatnym", true);
            }
        }

        private void SaveCertPage_ShowMeHow_Click(object sender, RoutedEventArgs e)
        {
            HideInfoBox();
            SelectPage(ShowMeHowToConfigCertPage1, true);
        }

        private void SaveCertPage_CloaseApp_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void CloseConfirmationPage_CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Returns to the page recorded before the confirmation page was shown.
            SelectPage(_currentPage, true);
        }

        private void CloseConfirmationPage_ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be pressed, so the check keeps other buttons
            // from starting a drag.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private bool IsRunAsAdmin()
        {
            // True when the current Windows identity is in the Administrators role. Under UAC, a
            // process that is not elevated normally gets false.
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Hidden rather than Collapsed keeps the box's layout space, so the page content does not
        /// shift when a message appears or disappears.
        /// </summary>
        private void HideInfoBox()
        {
            InfoBoxInfoIcon.Visibility = Visibility.Collapsed;
            InfoBoxAttentionIcon.Visibility = Visibility.Collapsed;
            InfoBoxContentTextBlock.Text = string.Empty;
            InfoBoxBorder.Background = null;
            InfoBoxBorder.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// infoKind picks the icon and background: "info", "error", "noadmin", or any other value
        /// for a neutral gray look. "noadmin" also forces runStory to false. The storyboard is
        /// looked up by key in the resources each time it runs.
        /// </summary>
        private void ShowInfoBox(string infoKind, string infoMessage, bool runStory = true)
        {
            switch (infoKind)
            {
                case "info":
                    InfoBoxInfoIcon.Visibility = Visibility.Visible;
                    InfoBoxAttentionIcon.Visibility = Visibility.Collapsed;
                    InfoBoxBorder.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#389310");
                    break;
                case "error":
                    InfoBoxInfoIcon.Visibility = Visibility.Collapsed;
                    InfoBoxAttentionIcon.Visibility = Visibility.Visible;
                    InfoBoxBorder.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#cc0000");
                    break;
                case "noadmin":
                    runStory = false;
                    InfoBoxInfoIcon.Visibility = Visibility.Collapsed;
                    InfoBoxAttentionIcon.Visibility = Visibility.Visible;
                    InfoBoxBorder.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#cc0000");
                    Main_Border.Background = new SolidColorBrush(Colors.IndianRed) { Opacity = 0.45 };
                    break;
                default:
                    InfoBoxInfoIcon.Visibility = Visibility.Collapsed;
                    InfoBoxAttentionIcon.Visibility = Visibility.Collapsed;
                    InfoBoxBorder.Background = Brushes.DarkGray;
                    break;
            }

            InfoBoxContentTextBlock.Text = infoMessage;
            InfoBoxBorder.Visibility = Visibility.Visible;
            // For example, ShowInfoBox("error", msg) animates the box, while the "noadmin" case
            // only shows it.
            if (runStory)
            {
                (FindResource("RunInfoBoxStoryboard") as BeginStoryboard).Storyboard.Begin();
            }
        }

        private void SelectPage(TabItem tabItem, bool setCurrent = true)
        {
            // Selecting the tab switches the visible page. With setCurrent false, _currentPage
            // keeps the previous page, so the close confirmation can return there.
            tabItem.IsSelected = true;
            _currentPage = setCurrent ? tabItem : _currentPage;
        }

        private void CloseApp_Btn_Click(object sender, RoutedEventArgs e)
        {
            // Before a key exists, or after storing or exporting, the application shuts down at
            // once. Otherwise the confirmation page is shown without being recorded as current.
            if (!_pointOfNoReturn)
            {
                Application.Current.Shutdown();
                return;
            }
            SelectPage(CloseConfirmationPage, false);
        }

        private void SaveCertPage_ShowPassword_Click(object sender, RoutedEventArgs e)
        {
            // Only CertPswd's style and the visibility of the two buttons change. The password
            // stays in CertPswd.Text, which is what the export reads.
            CertPswd.Style = FindResource("fftbx_style") as Style;
            SaveCertPage_ShowPassword.Visibility = Visibility.Collapsed;
            SaveCertPage_HidePassword.Visibility = Visibility.Visible;
        }

        private void SaveCertPage_HidePassword_Click(object sender, RoutedEventArgs e)
        {
            // Restores the other resource style and swaps the buttons back. This is the exact
            // reverse of SaveCertPage_ShowPassword_Click.
            CertPswd.Style = FindResource("fftbxpa_style") as Style;
            SaveCertPage_ShowPassword.Visibility = Visibility.Visible;
            SaveCertPage_HidePassword.Visibility = Visibility.Collapsed;
        }
    }
}
