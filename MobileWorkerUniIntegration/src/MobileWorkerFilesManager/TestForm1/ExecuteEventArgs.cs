/*
 * Event argument types for ExplorerListView. Each carries a string set once at construction and a
 * Cancel flag that handlers may set. After the handlers run, the raiser reads Cancel, and when it
 * is true WndProc returns before the list view processes the message.
 */
using System;

namespace MobileWorkerFilesManager.TestForm1
{
    /// <summary>
    /// Defines the properties of an object that will be passed in at an <see cref="ExplorerListView.ItemExecuted"/> event.
    /// </summary>
    public class ExecuteEventArgs : EventArgs
    {
        #region Public properties

        /// <summary>
        /// Gets the name of the selected item.
        /// </summary>
        /// <value>The name of the selected item.</value>
        public string SelectedItem { get; private set; }
        /// <summary>
        /// Gets or sets a value indicating whether the event should be canceled.
        /// </summary>
        /// <value><c>true</c> if the event should be canceled; otherwise, <c>false</c>.</value>
        public bool Cancel { get; set; }
        #endregion

        #region Constructor
        /// <summary>
        /// Internal, so only code in this assembly can create these arguments; selectedItem may be
        /// null when nothing is selected.
        /// </summary>
        internal ExecuteEventArgs(string selectedItem)
        {
            this.SelectedItem = selectedItem;
        }
        #endregion
    }

    /// <summary>
    /// Arguments for GotLvmMsg; despite its name, SelectedItem holds the message name, such as
    /// "LVM_DELETEITEM", not an item.
    /// </summary>
    public class LvmMsgEventArgs : EventArgs
    {
        #region Public properties

        /// <summary>
        /// Gets the name of the received message.
        /// </summary>
        /// <value>The name of the received message.</value>
        public string SelectedItem { get; private set; }
        /// <summary>
        /// Gets or sets a value indicating whether the event should be canceled.
        /// </summary>
        /// <value><c>true</c> if the event should be canceled; otherwise, <c>false</c>.</value>
        public bool Cancel { get; set; }
        #endregion

        #region Constructor
        internal LvmMsgEventArgs(string selectedItem)
        {
            this.SelectedItem = selectedItem;
        }
        #endregion




    }

}
