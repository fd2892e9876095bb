/*
 * Handles the main window's designer toolbar and menu commands, and runs the document lifecycle of
 * creating, opening, restoring, saving and closing label documents. Each Tag-driven button click
 * parses its element's Tag into an enum, applies that action to DesignSurface, then calls
 * UpdateUtilityBarState so the group enable states match the new selection. The enable-state
 * methods read DesignSurface and _viewModel.CurrentDocument and write only control properties.
 * Saving flows from SaveDocument through SaveDocumentAs (when there is no path) into
 * SaveDocumentToPath, which alone clears IsModified. Closing a document, or the whole window, goes
 * through ConfirmDocumentCanClose, which reads that flag after any save attempt.
 */
#pragma warning disable 1591

using System.Linq;

namespace TalviRen.App.Views.Windows {
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        
        /// <summary>
        /// Checks exactly one tool button for the active tool, except that the Barcode tool is
        /// shown on either the Barcode or the QR button depending on the surface's placement
        /// symbology override.
        /// </summary>
        private void UpdateToolButtonStates(TalviRen.App.Views.Controls.DesignerTool tool) {
            this.SelectToolButton.IsChecked = tool == TalviRen.App.Views.Controls.DesignerTool.Select;

            this.HandToolButton.IsChecked = tool == TalviRen.App.Views.Controls.DesignerTool.Hand;

            this.RectangleToolButton.IsChecked = tool == TalviRen.App.Views.Controls.DesignerTool.Rectangle;

            this.TextToolButton.IsChecked = tool == TalviRen.App.Views.Controls.DesignerTool.Text;

            // Example: tool Barcode with override QrCode gives isQrTool true, so the QR button is
            // checked and the Barcode button is not; tool Barcode with any other override checks
            // only the Barcode button.
            bool isQrTool =
                tool == TalviRen.App.Views.Controls.DesignerTool.Barcode &&
                DesignSurface.BarcodePlacementSymbologyOverride == TalviRen.Core.Models.BarcodeSymbology.QrCode;

            this.BarcodeToolButton.IsChecked = tool == TalviRen.App.Views.Controls.DesignerTool.Barcode && !isQrTool;

            this.QrToolButton.IsChecked = isQrTool;

            this.LineToolButton.IsChecked = tool == TalviRen.App.Views.Controls.DesignerTool.Line;

            this.EllipseToolButton.IsChecked = tool == TalviRen.App.Views.Controls.DesignerTool.Ellipse;

            this.ImageToolButton.IsChecked = tool == TalviRen.App.Views.Controls.DesignerTool.Image;
        }
        
        /// <summary>
        /// Reads the alignment from the clicked element's Tag. Parsing ignores case, so "left" and
        /// "Left" both match. A sender that is not a FrameworkElement, a null Tag or an unparsable
        /// Tag makes the click do nothing.
        /// </summary>
        private void TemplateAlignmentButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (sender is not System.Windows.FrameworkElement element)
            {
                return;
            }

            // A null Tag yields a null string here, and TryParse then returns false, so the
            // handler returns before touching the surface.
            if (!System.Enum.TryParse(element.Tag?.ToString(), true, out TalviRen.App.Views.Controls.TemplateAlignment alignment))
            {
                return;
            }

            DesignSurface.AlignSelectionToTemplate(alignment);
            // Refreshes enable states after the surface changes, because positions, sizes and
            // selection affect which groups stay enabled.
            UpdateUtilityBarState();
        }
        
        /// <summary>
        /// Uses the same Tag-to-enum dispatch as the template alignment handler, but aligns the
        /// selection with AlignSelectionToPrimary instead.
        /// </summary>
        private void ObjectAlignmentButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (sender is not System.Windows.FrameworkElement element)
            {
                return;
            }

            if (!System.Enum.TryParse(element.Tag?.ToString(), true, out TalviRen.App.Views.Controls.ObjectAlignment alignment))
            {
                return;
            }

            DesignSurface.AlignSelectionToPrimary(alignment);
            UpdateUtilityBarState();
        }
        
        /// <summary>
        /// Uses the same Tag-to-enum dispatch. The parsed SameSizeMode decides which dimensions
        /// MakeSelectionSameSize equalises.
        /// </summary>
        private void SameSizeButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (sender is not System.Windows.FrameworkElement element)
            {
                return;
            }

            if (!System.Enum.TryParse(element.Tag?.ToString(), true, out TalviRen.App.Views.Controls.SameSizeMode mode))
            {
                return;
            }

            DesignSurface.MakeSelectionSameSize(mode);
            UpdateUtilityBarState();
        }
        
        /// <summary>
        /// Uses the same Tag-to-enum dispatch for distribution. UpdateUtilityBarState enables this
        /// group only for three or more unlocked objects.
        /// </summary>
        private void DistributionButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (sender is not System.Windows.FrameworkElement element)
            {
                return;
            }

            if (!System.Enum.TryParse(element.Tag?.ToString(), true, out TalviRen.App.Views.Controls.DistributionMode mode))
            {
                return;
            }

            DesignSurface.DistributeSelection(mode);
            UpdateUtilityBarState();
        }
        
        /// <summary>
        /// Uses the same Tag-to-enum dispatch for z-order. Each order button is also enabled one by
        /// one through CanChangeSelectionOrder.
        /// </summary>
        private void OrderButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (sender is not System.Windows.FrameworkElement element)
            {
                return;
            }

            if (!System.Enum.TryParse(element.Tag?.ToString(), true, out TalviRen.App.Views.Controls.ObjectOrderAction action))
            {
                return;
            }

            DesignSurface.ChangeSelectionOrder(action);
            UpdateUtilityBarState();
        }
        
        /// <summary>
        /// Lock and unlock need no Tag. The fixed isLocked value picks the direction, and the
        /// refresh that follows flips which of the two buttons is enabled.
        /// </summary>
        private void LockSelectionButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            DesignSurface.SetSelectionLocked(isLocked: true);
            UpdateUtilityBarState();
        }
        
        private void UnlockSelectionButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            DesignSurface.SetSelectionLocked(isLocked: false);
            UpdateUtilityBarState();
        }
        
        /// <summary>
        /// Uses the same Tag-to-enum dispatch. The parsed RotationAction picks the 90-degree
        /// direction passed to RotateSelection90.
        /// </summary>
        private void RotationButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (sender is not System.Windows.FrameworkElement element)
            {
                return;
            }

            if (!System.Enum.TryParse(element.Tag?.ToString(), true, out TalviRen.App.Views.Controls.RotationAction action))
            {
                return;
            }

            DesignSurface.RotateSelection90(action);
            UpdateUtilityBarState();
        }
        
        /// <summary>
        /// Recomputes every utility group from one gate. ObjectUtilityToolBar.IsEnabled needs an
        /// open document, the Select tool and a non-empty selection, and every group and button
        /// below is ANDed with that value.
        /// </summary>
        private void UpdateUtilityBarState() {
            bool hasDocument = _viewModel.CurrentDocument is not null;
            bool isSelectTool = DesignSurface.ActiveTool == TalviRen.App.Views.Controls.DesignerTool.Select;
            bool hasSelection = DesignSurface.SelectedObjects.Count > 0;
            bool canMoveSelection = DesignSurface.CanMoveSelection;
            bool canUseIndividualObjectUtilities = DesignSurface.CanUseIndividualObjectUtilities;
            // Skips the first selected object, so at least one of the remaining objects must be
            // unlocked. Example: [A unlocked, B locked] gives false and disables alignment and
            // same-size; [A locked, B unlocked] gives true.
            bool hasUnlockedAlignmentTarget = DesignSurface.SelectedObjects.Skip(1).Any(labelObject => !labelObject.IsLocked);

            ObjectUtilityToolBar.IsEnabled = hasDocument && isSelectTool && hasSelection;

            TemplateAlignmentGroup.IsEnabled =
                ObjectUtilityToolBar.IsEnabled &&
                canUseIndividualObjectUtilities &&
                canMoveSelection;

            ObjectAlignmentGroup.IsEnabled =
                ObjectUtilityToolBar.IsEnabled &&
                canUseIndividualObjectUtilities &&
                DesignSurface.SelectedObjects.Count >= 2 &&
                hasUnlockedAlignmentTarget;

            SameSizeGroup.IsEnabled =
                ObjectUtilityToolBar.IsEnabled &&
                canUseIndividualObjectUtilities &&
                DesignSurface.SelectedObjects.Count >= 2 &&
                hasUnlockedAlignmentTarget;

            // Distribution needs three or more objects with none locked. Example: three objects
            // where one is locked gives false, so the whole distribution group is disabled.
            bool hasUnlockedDistributionTarget =
                DesignSurface.SelectedObjects.Count >= 3 &&
                DesignSurface.SelectedObjects.All(labelObject => !labelObject.IsLocked);

            DistributionGroup.IsEnabled =
                ObjectUtilityToolBar.IsEnabled &&
                canUseIndividualObjectUtilities &&
                hasUnlockedDistributionTarget;

            bool areZOrderUtilitiesEnabled =
                ObjectUtilityToolBar.IsEnabled &&
                DesignSurface.SelectedObjects.Count > 0;

            OrderGroup.IsEnabled = areZOrderUtilitiesEnabled;
            // Each order button asks the surface separately for its own action, so BringToFront
            // can be disabled while SendToBack stays enabled.
            BringToFrontButton.IsEnabled =
                areZOrderUtilitiesEnabled &&
                DesignSurface.CanChangeSelectionOrder(TalviRen.App.Views.Controls.ObjectOrderAction.BringToFront);

            BringForwardButton.IsEnabled =
                areZOrderUtilitiesEnabled &&
                DesignSurface.CanChangeSelectionOrder(TalviRen.App.Views.Controls.ObjectOrderAction.BringForward);

            SendBackwardButton.IsEnabled =
                areZOrderUtilitiesEnabled &&
                DesignSurface.CanChangeSelectionOrder(TalviRen.App.Views.Controls.ObjectOrderAction.SendBackward);

            SendToBackButton.IsEnabled =
                areZOrderUtilitiesEnabled &&
                DesignSurface.CanChangeSelectionOrder(TalviRen.App.Views.Controls.ObjectOrderAction.SendToBack);


            bool canGroupSelection =
                ObjectUtilityToolBar.IsEnabled &&
                DesignSurface.CanGroupSelection();

            bool canUngroupSelection =
                ObjectUtilityToolBar.IsEnabled &&
                DesignSurface.CanUngroupSelection();

            // The grouping group stays enabled when either action is possible. The toolbar buttons
            // and menu items then follow their own flags.
            GroupingGroup.IsEnabled = canGroupSelection || canUngroupSelection;
            GroupSelectionButton.IsEnabled = canGroupSelection;
            UngroupSelectionButton.IsEnabled = canUngroupSelection;

            GroupMenuItem.IsEnabled = canGroupSelection;
            UngroupMenuItem.IsEnabled = canUngroupSelection;

            // Lock and unlock are not exclusive. A mixed selection enables both buttons, and both
            // are still gated by ProtectionGroup at the assignments below.
            bool canLockSelection =
                DesignSurface.SelectedObjects.Any(labelObject => !labelObject.IsLocked);
            bool canUnlockSelection =
                DesignSurface.SelectedObjects.Any(labelObject => labelObject.IsLocked);

            ProtectionGroup.IsEnabled = ObjectUtilityToolBar.IsEnabled;
            LockSelectionButton.IsEnabled = ProtectionGroup.IsEnabled && canLockSelection;
            UnlockSelectionButton.IsEnabled = ProtectionGroup.IsEnabled && canUnlockSelection;
            bool canRotateSelection =
                ObjectUtilityToolBar.IsEnabled &&
                DesignSurface.CanRotateSelection90();

            RotationGroup.IsEnabled = canRotateSelection;
            RotateLeft90Button.IsEnabled = canRotateSelection;
            RotateRight90Button.IsEnabled = canRotateSelection;

        }
        
        /// <summary>
        /// Mirrors undo and redo availability onto the menu items and toolbar buttons. The leading
        /// underscore in each header marks its WPF access key.
        /// </summary>
        private void UpdateHistoryState() {
            bool canUndo = DesignSurface.CanUndo;
            bool canRedo = DesignSurface.CanRedo;

            UndoMenuItem.IsEnabled = canUndo;
            RedoMenuItem.IsEnabled = canRedo;
            UndoButton.IsEnabled = canUndo;
            RedoButton.IsEnabled = canRedo;

            // The description is appended only when it is not blank. Example: UndoDescription
            // "Move" gives "_Undo Move", while an empty description gives "_Undo".
            UndoMenuItem.Header = canUndo && !string.IsNullOrWhiteSpace(DesignSurface.UndoDescription)
                ? "_Undo " + DesignSurface.UndoDescription
                : "_Undo";
            RedoMenuItem.Header = canRedo && !string.IsNullOrWhiteSpace(DesignSurface.RedoDescription)
                ? "_Redo " + DesignSurface.RedoDescription
                : "_Redo";

            UndoButton.ToolTip = canUndo
                ? "Undo " + DesignSurface.UndoDescription + " (Ctrl+Z)"
                : "Nothing to undo";
            RedoButton.ToolTip = canRedo
                ? "Redo " + DesignSurface.RedoDescription + " (Ctrl+Y)"
                : "Nothing to redo";
        }
        
        /// <summary>
        /// Reads each clipboard capability once, then applies it to both the menu item and the
        /// toolbar button of the same command.
        /// </summary>
        private void UpdateClipboardCommandState() {
            bool canCopy = DesignSurface.CanCopySelection;
            bool canCut = DesignSurface.CanCutSelection;
            bool canPaste = DesignSurface.CanPasteClipboard;
            bool canDuplicate = DesignSurface.CanDuplicateSelection;

            CopyMenuItem.IsEnabled = canCopy;
            CopyButton.IsEnabled = canCopy;

            CutMenuItem.IsEnabled = canCut;
            CutButton.IsEnabled = canCut;

            PasteMenuItem.IsEnabled = canPaste;
            PasteButton.IsEnabled = canPaste;

            DuplicateMenuItem.IsEnabled = canDuplicate;
            DuplicateButton.IsEnabled = canDuplicate;
        }
        
        /// <summary>
        /// Returns with nothing changed when there is no current document or the dialog is not
        /// confirmed. Otherwise the dialog's definition is written into the document before it is
        /// marked modified, snapshotted for recovery and redrawn.
        /// </summary>
        private void PageSetupMenuItem_Click(object sender, System.Windows.RoutedEventArgs e) {
            TalviRen.Core.Documents.LabelDocument? document = _viewModel.CurrentDocument;

            if (document is null)
            {
                return;
            }

            PageSetupWindow dialog = new(document)
            {
                Owner = this
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            TalviRen.Core.Configuration.NewLabelDefinitionMapper.ApplyToDocument(
                dialog.Definition,
                document
            );

            document.IsModified = true;
            TrySaveRecoverySnapshot(document);
            _viewModel.RefreshCurrentDocument(document.Name + " page setup updated.");
            // Runs after the view model refresh, so the surface redraws from the document that
            // NewLabelDefinitionMapper.ApplyToDocument has already updated.
            DesignSurface.RefreshFromDocument();
        }
        
        private void CloseDocumentMenuItem_Click(object sender, System.Windows.RoutedEventArgs e) {
            CloseDocument(_viewModel.CurrentDocument);
        }
        
        /// <summary>
        /// The tab's close button carries its own document in Tag, so it can close a tab that is
        /// not the current one.
        /// </summary>
        private void TabCloseButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (sender is not System.Windows.FrameworkElement element || element.Tag is not TalviRen.Core.Documents.LabelDocument document)
            {
                return;
            }

            // Marks the routed click handled before closing, so ancestor elements along the
            // bubbling route treat it as handled.
            e.Handled = true;
            CloseDocument(document);
        }
        
        private void ExitMenuItem_Click(object sender, System.Windows.RoutedEventArgs e) {
            Close();
        }
        
        /// <summary>
        /// Matches only a MenuItem whose Tag is a string. Collapsed recent-file slots have a null
        /// Tag, so a click on one is ignored.
        /// </summary>
        private void RecentFileMenuItem_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (sender is not System.Windows.Controls.MenuItem { Tag: string filePath })
            {
                return;
            }

            OpenDocument(filePath);
        }
        
        private void ClearRecentFilesMenuItem_Click(object sender, System.Windows.RoutedEventArgs e) {
            _recentFilesService.Clear();
        }
        
        /// <summary>
        /// The change event may arrive off the UI thread. In that case the menu update is queued on
        /// the dispatcher without waiting, because menu controls may only be touched from their own
        /// thread.
        /// </summary>
        private void RecentFilesService_RecentFilesChanged(object? sender, System.EventArgs e) {
            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.BeginInvoke(UpdateRecentFilesMenu);
                return;
            }

            UpdateRecentFilesMenu();
        }
        
        /// <summary>
        /// Stops and unhooks the recovery timer before marking a clean exit, so no further tick
        /// runs after that. It then unsubscribes from the recent-files service so its later events
        /// no longer call into this closed window.
        /// </summary>
        private void MainWindow_Closed(object? sender, System.EventArgs e) {
            _recoveryTimer.Stop();
            _recoveryTimer.Tick -= RecoveryTimer_Tick;
            _documentRecoveryService.MarkCleanExit();
            _mainWindowPlacementStore.Save(this);
            _recentFilesService.RecentFilesChanged -= RecentFilesService_RecentFilesChanged;
            _variableDataSessions.Clear();
        }
        
        /// <summary>
        /// Fills five fixed menu slots from the recent list, and any entries past five are not
        /// shown. Example: with two entries, slots 1 and 2 show "1  name" and "2  name", slots 3 to
        /// 5 are collapsed with Tag and ToolTip cleared, "no recent files" is hidden and Clear is
        /// shown.
        /// </summary>
        private void UpdateRecentFilesMenu() {
            System.Windows.Controls.MenuItem[] menuItems =
            [
                RecentFile1MenuItem,
                RecentFile2MenuItem,
                RecentFile3MenuItem,
                RecentFile4MenuItem,
                RecentFile5MenuItem
            ];

            System.Collections.Generic.IReadOnlyList<TalviRen.App.Services.RecentFiles.RecentFileEntry> recentFiles = _recentFilesService.RecentFiles;

            for (int index = 0; index < menuItems.Length; index++)
            {
                System.Windows.Controls.MenuItem menuItem = menuItems[index];

                if (index >= recentFiles.Count)
                {
                    menuItem.Visibility = System.Windows.Visibility.Collapsed;
                    menuItem.Tag = null;
                    menuItem.ToolTip = null;
                    continue;
                }

                TalviRen.App.Services.RecentFiles.RecentFileEntry entry = recentFiles[index];

                menuItem.Header = $"{index + 1}  {EscapeAccessKey(entry.FileName)}";
                menuItem.Tag = entry.FilePath;
                menuItem.ToolTip = entry.FilePath;
                menuItem.Visibility = System.Windows.Visibility.Visible;
            }

            bool hasRecentFiles = recentFiles.Count > 0;
            NoRecentFilesMenuItem.Visibility = hasRecentFiles
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;

            ClearRecentFilesMenuItem.Visibility = hasRecentFiles
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }
        
        /// <summary>
        /// WPF reads a single underscore in a header as an access-key marker, and doubling it shows
        /// a literal underscore. Example: "my_label.slabel" becomes "my__label.slabel".
        /// </summary>
        private static string EscapeAccessKey(string text) {
            return text.Replace("_", "__", System.StringComparison.Ordinal);
        }
        
        /// <summary>
        /// Defers fitting to ContextIdle priority, so it runs after the dispatcher's layout and
        /// render work for the newly added document. It fits only if that document is still current
        /// when the callback runs.
        /// </summary>
        private void FitDocumentAfterLayout(TalviRen.Core.Documents.LabelDocument document) {
            _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new System.Action(() =>
            {
                using var dispatcherOperation = TalviRen.App.Services.Diagnostics.ApplicationCrashReporter.BeginOperation("Document/FitAfterLayout");

                try
                {
                    if (ReferenceEquals(_viewModel.CurrentDocument, document))
                    {
                        TalviRen.App.Services.Diagnostics.ApplicationCrashReporter.Breadcrumb("Document/FitAfterLayout/FitTemplate");
                        DesignSurface.FitTemplate();
                    }
                }
                catch (System.Exception fitException)
                {
                    // A failed fit is reported without ending the app and is not rethrown. The
                    // status shows the log path when Report returned one, and the plain message
                    // otherwise.
                    string fitLogPath = TalviRen.App.Services.Diagnostics.ApplicationCrashReporter.Report(
                        fitException,
                        "MainWindow.FitDocumentAfterLayout",
                        terminating: false);

                    _viewModel.SetStatus(string.IsNullOrWhiteSpace(fitLogPath)
                        ? TalviRen.App.Services.Localization.UiLanguageService.GetString("Main_Status_AutoFitFailed")
                        : TalviRen.App.Services.Localization.UiLanguageService.Format("Main_Status_AutoFitFailedWithLog", fitLogPath));
                }
            }));
        }

        /// <summary>
        /// Each breadcrumb labels the step running inside the "NewLabel/Create" operation, so a
        /// crash report shows how far creation got. Cancelling the wizard returns without creating
        /// a document.
        /// </summary>
        public void CreateNewDocument()
        {
            using var dispatcherOperation = TalviRen.App.Services.Diagnostics.ApplicationCrashReporter.BeginOperation("NewLabel/Create");

            try
            {
                TalviRen.App.Services.Diagnostics.ApplicationCrashReporter.Breadcrumb("NewLabel/CommitPendingUiEdits");
                CommitPendingUiEdits();

                TalviRen.App.Services.Diagnostics.ApplicationCrashReporter.Breadcrumb("NewLabel/CreateWizardWindow");
                NewLabelWizardWindow wizard = new()
                {
                    Owner = this
                };

                TalviRen.App.Services.Diagnostics.ApplicationCrashReporter.Breadcrumb("NewLabel/ShowWizard");
                if (wizard.ShowDialog() != true)
                {
                    TalviRen.App.Services.Diagnostics.ApplicationCrashReporter.Breadcrumb("NewLabel/Cancelled");
                    return;
                }

                TalviRen.App.Services.Diagnostics.ApplicationCrashReporter.Breadcrumb("NewLabel/CreateDocumentFromDefinition");
                // Names the document from the running counter. Example: _newDocumentNumber 3 gives
                // "NewLabel3.slabel", and the counter then becomes 4.
                TalviRen.Core.Documents.LabelDocument document =
                    TalviRen.Core.Configuration.NewLabelDefinitionMapper.CreateDocument(
                        wizard.ViewModel.Definition,
                        $"NewLabel{_newDocumentNumber}.slabel"
                    );

                TalviRen.App.Services.Diagnostics.ApplicationCrashReporter.Breadcrumb("NewLabel/LoadRegionalFormatting");
                // Replaces the document's regional formatting with the stored settings after
                // NewLabelDefinitionMapper.CreateDocument returns.
                document.RegionalFormatting =
                    _regionalFormatSettingsStore.Load();

                // Incremented only after creation succeeded. A cancelled wizard or a throw in
                // CreateDocument does not use up a number.
                _newDocumentNumber++;

                TalviRen.App.Services.Diagnostics.ApplicationCrashReporter.Breadcrumb("NewLabel/AddDocument");
                _viewModel.AddDocument(document, $"{document.Name} created.");
                TrySaveRecoverySnapshot(document);

                TalviRen.App.Services.Diagnostics.ApplicationCrashReporter.Breadcrumb("NewLabel/ScheduleFitAfterLayout");
                FitDocumentAfterLayout(document);
                TalviRen.App.Services.Diagnostics.ApplicationCrashReporter.Breadcrumb("NewLabel/Completed");
            }
            catch (System.Exception ex)
            {
                // Any failure is reported without ending the app, then shown in an error box built
                // from the log path, and the status is set to the new-label failure text.
                string logPath = TalviRen.App.Services.Diagnostics.ApplicationCrashReporter.Report(ex, "MainWindow.CreateNewDocument", terminating: false);
                string message = TalviRen.App.Services.Diagnostics.ApplicationCrashReporter.BuildUserMessage(logPath);

                System.Windows.MessageBox.Show(
                    this,
                    message,
                    "TalviRen",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error
                );

                _viewModel.SetStatus(TalviRen.App.Services.Localization.UiLanguageService.GetString("Main_Status_NewLabelFailed"));
            }
        }

        /// <summary>
        /// Lets the user pick one existing file, then hands the path to the path overload. A
        /// cancelled dialog opens nothing.
        /// </summary>
        public void OpenDocument()
        {
            CommitPendingUiEdits();
            Microsoft.Win32.OpenFileDialog dialog = new()
            {
                Title = TalviRen.App.Services.Localization.UiLanguageService.GetString("Main_OpenDialogTitle"),
                Filter = TalviRen.App.Services.Localization.UiLanguageService.GetString("Main_OpenDialogFilter"),
                DefaultExt = ".slabel",
                CheckFileExists = true,
                Multiselect = false
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            OpenDocument(dialog.FileName);
        }

        /// <summary>
        /// Blank paths are ignored. A path that no longer exists is removed from the recent list
        /// and reported with an information box, so a stale recent entry disappears after one
        /// click.
        /// </summary>
        public void OpenDocument(string filePath)
        {
            CommitPendingUiEdits();
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            if (!System.IO.File.Exists(filePath))
            {
                _recentFilesService.Remove(filePath);

                System.Windows.MessageBox.Show(
                    this,
                    TalviRen.App.Services.Localization.UiLanguageService.GetString("Main_FileNotFound"),
                    TalviRen.App.Services.Localization.UiLanguageService.GetString("Main_OpenDialogTitle"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information
                );

                return;
            }

            try
            {
                TalviRen.Core.Documents.LabelDocument document = _documentFileService.Open(filePath);
                _viewModel.AddDocument(
                    document,
                    TalviRen.App.Services.Localization.UiLanguageService.Format("Main_Status_DocumentOpened", document.Name)
                );

                // Runs after AddDocument, so the document is already in the view model. The path
                // is added to the recent list only after opening and adding succeed, and any
                // exception is shown as an open-failure message.
                TryLoadVariableDataSession(document);
                _recentFilesService.Add(filePath);
                FitDocumentAfterLayout(document);
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show(
                    this,
                    TalviRen.App.Services.Localization.UiLanguageService.Format("Main_OpenFailed", ex.Message),
                    TalviRen.App.Services.Localization.UiLanguageService.GetString("Main_OpenDialogTitle"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Re-adds each recovered document as modified, so closing it later prompts to save. A null
        /// list throws ArgumentNullException.
        /// </summary>
        public void RestoreRecoveredDocuments(System.Collections.Generic.IReadOnlyList<TalviRen.App.Services.Documents.RecoveredDocument> recoveredDocuments)
        {
            System.ArgumentNullException.ThrowIfNull(recoveredDocuments);

            foreach (TalviRen.App.Services.Documents.RecoveredDocument recoveredDocument in recoveredDocuments)
            {
                TalviRen.Core.Documents.LabelDocument document = recoveredDocument.Document;
                document.IsModified = true;
                // Keyed by document through the indexer, so a repeated document replaces its
                // earlier candidate instead of throwing.
                _recoveredSourceCandidates[document] = recoveredDocument.Candidate;

                _viewModel.AddDocument(
                    document,
                    TalviRen.App.Services.Localization.UiLanguageService.Format("Recovery_Status_DocumentRestored", document.Name)
                );

                TryLoadVariableDataSession(document);
                FitDocumentAfterLayout(document);
                // Takes a fresh recovery snapshot of each restored document after it has been
                // added and scheduled for fitting.
                TrySaveRecoverySnapshot(document);
            }

            // An empty list adds nothing and leaves the status unchanged; otherwise the status
            // reports how many documents were restored.
            if (recoveredDocuments.Count > 0)
            {
                _viewModel.SetStatus(TalviRen.App.Services.Localization.UiLanguageService.Format("Recovery_Status_RestoredCount", recoveredDocuments.Count));
            }
        }

        private void SaveCurrentDocument()
        {
            CommitPendingUiEdits();
            SaveDocument(_viewModel.CurrentDocument);
        }

        private void SaveCurrentDocumentAs()
        {
            CommitPendingUiEdits();
            SaveDocumentAs(_viewModel.CurrentDocument);
        }

        /// <summary>
        /// A null document is ignored. A document without a file path goes through Save As, so a
        /// new label always gets a chosen path before it is written.
        /// </summary>
        private void SaveDocument(TalviRen.Core.Documents.LabelDocument? document)
        {
            if (document is null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(document.FilePath))
            {
                SaveDocumentAs(document);
                return;
            }

            SaveDocumentToPath(document, document.FilePath);
        }

        /// <summary>
        /// Suggests the document's current name as the file name. A cancelled dialog leaves
        /// FilePath and IsModified unchanged, which ConfirmDocumentCanClose treats as a failed
        /// save.
        /// </summary>
        private void SaveDocumentAs(TalviRen.Core.Documents.LabelDocument? document)
        {
            if (document is null)
            {
                return;
            }

            Microsoft.Win32.SaveFileDialog dialog = new()
            {
                Title = TalviRen.App.Services.Localization.UiLanguageService.GetString("Main_SaveDialogTitle"),
                Filter = TalviRen.App.Services.Localization.UiLanguageService.GetString("Main_SaveDialogFilter"),
                DefaultExt = ".slabel",
                AddExtension = true,
                FileName = document.Name
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            SaveDocumentToPath(document, dialog.FileName);
        }

        /// <summary>
        /// Sets Name to the target file name before calling Save. Example: saving to
        /// "labels/Shelf.slabel" sets Name to "Shelf.slabel".
        /// </summary>
        private void SaveDocumentToPath(TalviRen.Core.Documents.LabelDocument document, string filePath)
        {
            var previousName = document.Name;

            try
            {
                document.Name = System.IO.Path.GetFileName(filePath);
                _documentFileService.Save(document, filePath);

                // FilePath, IsModified and the recent list are updated only after Save returns, so
                // a throwing Save leaves the document still marked modified.
                document.FilePath = filePath;
                document.IsModified = false;
                ClearRecoveryForDocument(document);
                _viewModel.RefreshCurrentDocument(
                    TalviRen.App.Services.Localization.UiLanguageService.Format("Main_Status_DocumentSaved", document.Name)
                );
                _recentFilesService.Add(filePath);
            }
            catch (System.Exception ex)
            {
                // Restores the earlier name so a failed save does not leave the new file name on
                // the document.
                document.Name = previousName;

                System.Windows.MessageBox.Show(
                    this,
                    TalviRen.App.Services.Localization.UiLanguageService.Format("Main_SaveFailed", ex.Message),
                    TalviRen.App.Services.Localization.UiLanguageService.GetString("Main_SaveDialogTitle"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// A null document is ignored. A refused confirmation leaves everything in place; otherwise
        /// recovery data and the variable-data session are cleared before the document leaves the
        /// view model.
        /// </summary>
        private void CloseDocument(TalviRen.Core.Documents.LabelDocument? document)
        {
            if (document is null)
            {
                return;
            }

            CommitPendingUiEdits();

            if (!ConfirmDocumentCanClose(document))
            {
                return;
            }

            ClearRecoveryForDocument(document);
            RemoveVariableDataSession(document);

            _viewModel.RemoveDocument(document);
            UpdateVariableDataMenuState();
            _viewModel.SetStatus(TalviRen.App.Services.Localization.UiLanguageService.GetString("Main_Status_DocumentClosed"));
        }

        /// <summary>
        /// Unmodified documents close without a prompt. Yes tries to save and No discards. Cancel,
        /// which WPF's YesNoCancel box also returns when the box is dismissed, keeps the document
        /// open.
        /// </summary>
        private bool ConfirmDocumentCanClose(TalviRen.Core.Documents.LabelDocument document)
        {
            if (!document.IsModified)
            {
                return true;
            }

            System.Windows.MessageBoxResult result = System.Windows.MessageBox.Show(
                this,
                TalviRen.App.Services.Localization.UiLanguageService.Format("Main_SaveChangesPrompt", document.Name),
                "TalviRen",
                System.Windows.MessageBoxButton.YesNoCancel,
                System.Windows.MessageBoxImage.Question
            );

            if (result == System.Windows.MessageBoxResult.Cancel)
            {
                return false;
            }

            if (result == System.Windows.MessageBoxResult.No)
            {
                return true;
            }

            SaveDocument(document);
            // Success is judged by the modified flag, because SaveDocument returns nothing. A
            // cancelled Save As dialog or a failed save leaves it true, so the close is refused.
            return !document.IsModified;
        }

        /// <summary>
        /// Asks about each open document in order and stops at the first refusal, which cancels the
        /// window close. Documents already saved or discarded before that refusal stay that way.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            CommitPendingUiEdits();

            foreach (TalviRen.Core.Documents.LabelDocument document in _viewModel.Documents)
            {
                if (!ConfirmDocumentCanClose(document))
                {
                    e.Cancel = true;
                    break;
                }
            }

            // base.OnClosing is called even when cancelled, so the window's Closing event still
            // runs and its handlers can see e.Cancel.
            base.OnClosing(e);
        }
    }
}

#pragma warning restore 1591
