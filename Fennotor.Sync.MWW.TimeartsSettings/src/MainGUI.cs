/*
 * Opens the activity-type settings dialog and carries the map from activity id to group into and
 * out of it. Callers set IntegrationHost and ApiKey before Setup, because Setup copies them into
 * the window before calling the window's Setup. If that setup fails, the dialog is never shown and
 * the map stays as passed, or empty if null was passed.
 */
using System.Collections.Generic;
using Fennotor.Sync.MWW.Global;

namespace Fennotor.Sync.MWW.TimeartsSettings
{
    public class MainGUI
    {
        private MainWindow Window;
        private Dictionary<int,TimeartTypeGroupEnum> _TimeartsAsTypesDictionary;

        public string IntegrationHost { get; set; }
        public string ApiKey { get; set; }

        public MainGUI()
        {
        }

        public Dictionary<int,TimeartTypeGroupEnum> TimeartsAsTypesListDictionary
        {
            get
            {
                return _TimeartsAsTypesDictionary;
            }
            set
            {
                _TimeartsAsTypesDictionary = value;
            }
        }

        public void Setup(Fennotor.Interop.UniV3.UserConnections.IUniClientConnection connection, Dictionary<int,TimeartTypeGroupEnum> inTimeartsAsTypesDictionary)
        {
            this.TimeartsAsTypesListDictionary = inTimeartsAsTypesDictionary;
            this.Window = new MainWindow();
            if (_TimeartsAsTypesDictionary == null)
            {
                _TimeartsAsTypesDictionary = new Dictionary<int, TimeartTypeGroupEnum>();
            }
            Window.TimeartsAsTypesListDictionary = _TimeartsAsTypesDictionary;
            Window.IntegrationHost = this.IntegrationHost;
            Window.ApiKey = this.ApiKey;
            if (!Window.Setup(connection))
            {
                return;
            }
            Window.ShowDialog();
            // The window edits this same dictionary instance in place while it is open, so reading
            // it back after ShowDialog returns picks up every accepted change.
            this.TimeartsAsTypesListDictionary = Window.TimeartsAsTypesListDictionary;
        }

    }
}
