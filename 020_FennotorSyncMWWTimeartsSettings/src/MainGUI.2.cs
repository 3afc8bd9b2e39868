/*
 * Shows the activity mapping dialog modally and hands back the edited dictionary of activity ID to
 * type group. Set IntegrationHost and ApiKey before calling Setup, because Setup copies them to
 * the window once, before the dialog opens.
 */
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.Global;
using System.Collections.Generic;

namespace Fennotor.Sync.MWW.TimeartsSettings
{
    public class MainGUI
    {
        private MainWindow Window;
        private Dictionary<int, TimeartTypeGroupEnum> _TimeartsAsTypesDictionary = null;


        public string IntegrationHost { get; set; }
        public string ApiKey { get; set; }

        public Dictionary<int, TimeartTypeGroupEnum> TimeartsAsTypesListDictionary
        {
            set { _TimeartsAsTypesDictionary = value; }
            get
            {
                return _TimeartsAsTypesDictionary;
            }
        }

        public MainGUI()
        {

        }

        public void Setup(IUniClientConnection connection, Dictionary<int, TimeartTypeGroupEnum> inTimeartsAsTypesDictionary)
        {
            TimeartsAsTypesListDictionary = inTimeartsAsTypesDictionary;


            Window = new MainWindow();
            // A null dictionary from the caller becomes a new empty one, so the window always has
            // one to read and fill.
            if (_TimeartsAsTypesDictionary == null)
            {
                _TimeartsAsTypesDictionary = new Dictionary<int, TimeartTypeGroupEnum>();
            }
            Window.TimeartsAsTypesListDictionary = _TimeartsAsTypesDictionary;
            Window.IntegrationHost = IntegrationHost;
            Window.ApiKey = ApiKey;
            Window.Setup(connection);
            
            Window.ShowDialog();

            // Runs only after ShowDialog returns, so the property then holds the mapping as it
            // stood when the dialog closed.
            TimeartsAsTypesListDictionary = Window.TimeartsAsTypesListDictionary;
        }
    }
}
