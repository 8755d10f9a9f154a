/*
 * Hosts image editing for the current document held by the app-wide DocumentManager. On arrival
 * the page puts the manager into editing mode on canvas1 with pageToolbar, and the application bar
 * buttons and menu items each switch the active edit operation. When the user leaves, the active
 * operation and its parameters go into the page State and are restored on return; with nothing
 * saved, perspective correction is used. Leaving by navigation keeps a temporary copy, Back asks
 * before discarding it, and the accept command saves the final result. The bar entry for the
 * current operation is disabled while the others are enabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace PerfectScan
{
    public partial class EditingPage : PhoneApplicationPage
    {
        /// <summary>
        /// Read through the running App on every access, so each call reaches whatever manager the
        /// application holds at that moment.
        /// </summary>
        private DocumentManager DocumentManager
        {
            get
            {
                return (Application.Current as App).DocumentManager;
            }
        }

        public EditingPage()
        {
            InitializeComponent();
             
        }

      
        /// <summary>
        /// Runs whenever the page is left, for any destination. The operation and its parameters
        /// are stored in the page State dictionary under two keys, then the document is saved
        /// temporarily and the manager is set idle.
        /// </summary>
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
           
            // save current editing operation state
            if (DocumentManager != null)
            {
                // Read before ReleaseDocManager switches the manager to IDLE, so it describes the
                // editing session being left.
                DocumentManagerEditingState s = DocumentManager.GetTransientEditingState();
                this.State[DocumentManagerEditingState.EDIT_OPERATION] = s.eop;
                this.State[DocumentManagerEditingState.OPERATION_PARAMS] = s.operationParams;
                ReleaseDocManager(true);
            }                
        }

        /// <summary>
        /// Editing mode is set first, then an operation is selected: the one saved by
        /// OnNavigatedFrom when State holds it, otherwise CORRECT_PERSPECTIVE with no parameters.
        /// </summary>
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);            
            // set the topmost mode of doc manager
            DocumentManager.SetMode(DocumentManager.MANAGE_MODE.EDITING, canvas1, pageToolbar);
            // set the current operation

            if (this.State.ContainsKey(DocumentManagerEditingState.EDIT_OPERATION))
            {
                // OnNavigatedFrom writes both keys together, so finding EDIT_OPERATION means
                // OPERATION_PARAMS was stored with it.
                DocumentManagerEditingState s = new DocumentManagerEditingState();
                s.eop = (DocumentManager.EDIT_OPERATION)this.State[DocumentManagerEditingState.EDIT_OPERATION];
                s.operationParams = this.State[DocumentManagerEditingState.OPERATION_PARAMS];
                this.InitMenu(s.eop);
                DocumentManager.SetEditingOperation(s.eop, pageToolbar, s.operationParams);
            }
            else
            {
                InitMenu(DocumentManager.EDIT_OPERATION.CORRECT_PERSPECTIVE);
                DocumentManager.SetEditingOperation(DocumentManager.EDIT_OPERATION.CORRECT_PERSPECTIVE, pageToolbar, null);
            }
            
            // clear temporary state after restoration
            this.State.Clear();
        }

        /// <summary>
        /// Finds the bar entry for an operation by position, counting Buttons first and then
        /// MenuItems, with an offset of one. Operation value k therefore maps to entry k + 1, and
        /// the enum order must match the bar order. With four buttons, value 2 gives ind 3, the
        /// fourth button, while value 4 gives ind 5, which is MenuItems[1]. That entry is disabled
        /// and every other one is enabled.
        /// </summary>
        private void InitMenu(DocumentManager.EDIT_OPERATION eop)
        {
            ApplicationBarIconButton iconBut = null;
            ApplicationBarMenuItem menuItemBut = null;

            int ind = (int)eop + 1;
            if ( ind < this.ApplicationBar.Buttons.Count)
            {
                iconBut = this.ApplicationBar.Buttons[ind] as ApplicationBarIconButton;
            }
            else
            {
                menuItemBut = this.ApplicationBar.MenuItems[ind - this.ApplicationBar.Buttons.Count] as ApplicationBarMenuItem;
            }
            UpdateButtons(iconBut);
            UpdateMenu(menuItemBut);          
        }

        /// <summary>
        /// A one-shot handler is attached, and the base raises BackKeyPress, which runs it after
        /// the handlers already attached, such as an open dialog's.
        /// </summary>
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            // wait for the answer 
            BackKeyPress += new EventHandler<CancelEventArgs>(OnBackPressed);          
            base.OnBackKeyPress(e);
        }

         /// <summary>
         /// If an earlier handler already cancelled the back press, nothing is shown. Otherwise the
         /// confirmation dialog opens, and the press is cancelled so the page stays until the user
         /// answers.
         /// </summary>
         void OnBackPressed(object sender, CancelEventArgs e)
        {
            if (!e.Cancel)
            {
                new CustomMessageBox(this, LayoutRoot, "Exit Editing", "Are you sure that you want to discard all changes?",
                new string[] { "Yes", "No" }, 200, OnAreYouSureDialogCompleted);
                e.Cancel = true;
            }
            // Delegates compare by target and method, so this new delegate removes the one added
            // in OnBackKeyPress, and the next press attaches a fresh one.
            BackKeyPress -= new EventHandler<CancelEventArgs>(OnBackPressed);
        }

        /// <summary>
        /// Only "Yes" leaves the page, and the temporary edits are discarded first. Any other
        /// answer keeps the user here with the current operation unchanged.
        /// </summary>
        void OnAreYouSureDialogCompleted(DialogUtils dialogUtil)
        {
            if (dialogUtil.DialogResult == "Yes")
            {
                ReleaseDocManager(false);
                NavigationService.GoBack();
            }
        }

        /// <summary>
        /// A true saveTemporary keeps the in-progress edits in temporary storage, while false drops
        /// them. In both cases the manager then returns to IDLE with no toolbar.
        /// </summary>
        private void ReleaseDocManager(bool saveTemporary)
        {
            // save tempral or discard
            if (saveTemporary)
            {
                DocumentManager.SaveTemporary();
            }
            else
            {
                DocumentManager.DiscardTemporary();
            }
            DocumentManager.SetMode(DocumentManager.MANAGE_MODE.IDLE, canvas1, null);
        }

        //****** Command Bar  Events ********//
        // Save
        private void OnAcceptClicked(object sender, EventArgs e)
        {             
            // SaveFinal commits the edits before GoBack. Leaving the page then runs
            // OnNavigatedFrom as any navigation does.
            DocumentManager.SaveFinal();
            NavigationService.GoBack();
        }

        // buttons
        private void OnDeskewClicked(object sender, EventArgs e)
        {
             // Every operation handler keeps the same order: hide the toolbar, switch the
             // operation (which receives pageToolbar), update which bar entry is disabled, then
             // show the toolbar again.
             pageToolbar.Hide();
             DocumentManager.SetEditingOperation(DocumentManager.EDIT_OPERATION.CORRECT_PERSPECTIVE, pageToolbar, null);
             UpdateButtons(sender as ApplicationBarIconButton);
             UpdateMenu(null);          
             pageToolbar.Show();
                         
        }
        private void OnCropClicked(object sender, EventArgs e)
        {
            pageToolbar.Hide();
            DocumentManager.SetEditingOperation(DocumentManager.EDIT_OPERATION.CROP, pageToolbar, null);
            UpdateButtons(sender as ApplicationBarIconButton);
            UpdateMenu(null);
            pageToolbar.Show();
        }
        private void OnRotateClicked(object sender, EventArgs e)
        {
            pageToolbar.Hide();
            DocumentManager.SetEditingOperation(DocumentManager.EDIT_OPERATION.ROTATE, pageToolbar, null);
            UpdateButtons(sender as ApplicationBarIconButton);
            UpdateMenu(null);
            pageToolbar.Show();
        }

        // Menus
        private void OnEnhanceClicked(object sender, EventArgs e)
        {
            pageToolbar.Hide();
            DocumentManager.SetEditingOperation(DocumentManager.EDIT_OPERATION.ENHANCE, pageToolbar, null);
            // Operations chosen from the menu pass null here, so all icon buttons are enabled and
            // only the clicked menu item is disabled.
            UpdateButtons(null);
            UpdateMenu(sender as ApplicationBarMenuItem);
            pageToolbar.Show();
        }

        private void OnAddTextClicked(object sender, EventArgs e)
        {
            pageToolbar.Hide();
            DocumentManager.SetEditingOperation(DocumentManager.EDIT_OPERATION.ADD_TEXT, pageToolbar, null);
            UpdateButtons(null);
            UpdateMenu(sender as ApplicationBarMenuItem);
            pageToolbar.Show();
        }
        private void OnAddSignClicked(object sender, EventArgs e)
        {
            pageToolbar.Hide();
            DocumentManager.SetEditingOperation(DocumentManager.EDIT_OPERATION.ADD_SIGNATURE, pageToolbar, null);
            UpdateButtons(null);
            UpdateMenu(sender as ApplicationBarMenuItem);
            pageToolbar.Show();
        }

        /// <summary>
        /// Maps the current operation to its help section and passes that section's integer value
        /// as helpPageIndex. Any operation not listed keeps QuickStart.
        /// </summary>
        private void OnHelpClicked(object sender, EventArgs e)
        {
            HelpPage.SectionEnum pageIndex = HelpPage.SectionEnum.QuickStart;
            switch (DocumentManager.GetEditOperation())
            {
                case DocumentManager.EDIT_OPERATION.CORRECT_PERSPECTIVE:
                    pageIndex = HelpPage.SectionEnum.Perspective;
                    break;
            
                case DocumentManager.EDIT_OPERATION.CROP:
                    pageIndex = HelpPage.SectionEnum.Crop;
                    break;

                case DocumentManager.EDIT_OPERATION.ROTATE:
                    pageIndex = HelpPage.SectionEnum.Rotation;
                    break;

                case DocumentManager.EDIT_OPERATION.ENHANCE:
                    pageIndex = HelpPage.SectionEnum.Enhancement;
                    break;

                case DocumentManager.EDIT_OPERATION.ADD_TEXT:
                    pageIndex = HelpPage.SectionEnum.AddText;
                    break;

                case DocumentManager.EDIT_OPERATION.ADD_SIGNATURE:
                    pageIndex = HelpPage.SectionEnum.AddSignature;
                    break;
            }
            this.NavigationService.Navigate(new Uri("/HelpPage.xaml?helpPageIndex=" + (int)pageIndex, UriKind.Relative));
        }

        //****** Command Bar  Updates ********//
        private void UpdateButtons(ApplicationBarIconButton button)
        {
            // enable all
            IList but = ApplicationBar.Buttons;
            // Everything is enabled first, so the entry disabled for the previous operation
            // becomes usable again. A null button leaves all buttons enabled, which is how an
            // operation chosen from the menu appears.
            for (int i = 0; i < but.Count; ++i)
            {
                (but[i] as ApplicationBarIconButton).IsEnabled = true;
            }
            // disable specific
            if (button != null)
            {
                button.IsEnabled = false;
            }
        }
        private void UpdateMenu(ApplicationBarMenuItem mi)
        {
            // enable all
            IList but = ApplicationBar.MenuItems;
            // Same pattern as UpdateButtons, applied to the overflow menu: null leaves every menu
            // item enabled.
            for (int i = 0; i < but.Count; ++i)
            {
                (but[i] as ApplicationBarMenuItem).IsEnabled = true;
            }
            // disable specific
            if (mi != null)
            {
                mi.IsEnabled = false;
            }
        }

    }
}
