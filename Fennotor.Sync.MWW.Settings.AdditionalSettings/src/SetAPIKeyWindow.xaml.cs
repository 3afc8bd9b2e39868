/*
 * Hosts the API key dialog. The window wraps a SetAPIKeyViewModel built from the given Uni
 * connection, binds it as DataContext, and exposes the view model's key and URL to the caller.
 * Setting ApiKey makes the view model check it against the service at once, so ApiURL should be
 * set first. Saving asks the user to confirm, lets the view model write the company identity on
 * first setup, and closes with DialogResult true.
 */
using MobileWorker.Api.Models;
using MobileWorkerApiService;
using MWIntegrationClient;
using MWIntegrationClient.Uni;
using MWIntegration.Model;
using Fennotor.Connections.Uni;
using static Fennotor.Connections.Uni.Extensions.UniConnectionInfoExtensions;
using Fennotor.Interop.UniOkonomi;
using Dapper;
using Fennotor.Connections.Uni.SQLServer;
using System.Windows;
using System.Windows.Forms;

namespace Fennotor.Sync.MWW.Settings.AdditionalSettings
{
    /// <summary>
    /// Interaction logic for SetAPIKeyWindow.xaml
    /// </summary>
    public partial class SetAPIKeyWindow
    {        
        private SetAPIKeyViewModel _viewModel;
        /// <summary>
        /// Returnerer den lagrede API nøkkelen i form av tekst
        /// </summary>
        public string ApiKey
        {
            get
            {
                return _viewModel.ApiKey;
            }
            set
            {
                _viewModel.ApiKey = value;
            }
            
        }
        /// <summary>
        /// Returnerer den lagrede API URL i form av tekst
        /// </summary>
        public string ApiURL
        {
            get
            {
                return _viewModel.ApiUrl;
            }
            set
            {
                _viewModel.ApiUrl = value;
            }
            
        }

        /// <summary>
        /// Setter valgt UniClient og laster inn eksisterende API Key og ApiUrl
        /// </summary>
        /// <param name="connectionInfo"></param>
        public SetAPIKeyWindow(UniConnectionInfo connectionInfo)
        {
            // Created before InitializeComponent, so the view model and its settings lookup
            // already exist when the XAML loads and the DataContext is assigned.
            _viewModel = new SetAPIKeyViewModel(connectionInfo);        
            InitializeComponent();
            DataContext = _viewModel;
        }

        private void btSave_Click(object sender, RoutedEventArgs e)
        {
            // Returns without a prompt only when there is no valid key and the box is blank; every
            // other case goes on to the confirmation.
            if(!_viewModel.IsApiKeyValid && string.IsNullOrWhiteSpace(_viewModel.ApiKey))
            {
                //if we do not have a valid key, and there is nothing in apikey box
                //no need to save, just abort
                return;
            }

            if (System.Windows.Forms.MessageBox.Show("Har du validert at informasjonen er riktig og ønsker å lagre? " +
                "Dette vil låse Mobile Worker bedriften til denne Uni klienten", string.Empty,
                MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.No)
            {
                //if user selects "NO", then we do not close the window, and we do not save the key/url
                return;
            }
            // Writes to MSSettings only on first setup; otherwise it does nothing and the window
            // still closes as accepted.
            _viewModel.SaveCompanyToMSSettings();

            DialogResult = true;
            Close();
        }
    }
}
