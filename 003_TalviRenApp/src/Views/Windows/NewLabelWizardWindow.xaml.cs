/*
 * Hosts the new-label wizard as a dialog. The constructor builds one NewLabelDefinition and passes
 * that same instance to both the navigation service and the view model, so wizard pages and view
 * model edit one definition. The view model reports completion through CloseRequested, whose value
 * becomes the DialogResult. Closing unsubscribes from and disposes the view model.
 */
using System.Windows;
using TalviRen.App.Services.Printing;
using TalviRen.App.ViewModels;
using TalviRen.App.Navigation;
using TalviRen.Core.Configuration;

namespace TalviRen.App.Views.Windows
{
    /// <summary>
    /// NewLabelWizardWindow.xaml の相互作用ロジック
    /// ViewModelのCloseRequestedイベントを購読し、ダイアログ結果を反映する。
    /// </summary>
    public partial class NewLabelWizardWindow : Window
    {
        private readonly NewLabelWizardViewModel _viewModel;

        public NewLabelWizardWindow()
        {
            InitializeComponent();

            var model = new NewLabelDefinition();
            IPrinterService printerService = new PrinterService();
            IWizardNavigationService navigationService = new WizardNavigationService(new WizardPageCache(), model, printerService);

            // ViewModel作成
            _viewModel = new NewLabelWizardViewModel(navigationService, model);
            // Subscribed here and removed in OnClosed.
            _viewModel.CloseRequested += OnCloseRequested;

            // DataContext設定
            DataContext = _viewModel;
        }

        /// <summary>
        /// ViewModelを取得
        /// </summary>
        public NewLabelWizardViewModel ViewModel => _viewModel;

        private void OnCloseRequested(object? sender, bool? dialogResult)
        {
            // Assigning DialogResult works only when the window was opened with ShowDialog; a true
            // or false value closes it, and ShowDialog returns that value.
            DialogResult = dialogResult;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unsubscribes before disposing, so the disposed view model holds no reference back to
            // this window.
            _viewModel.CloseRequested -= OnCloseRequested;
            _viewModel.Dispose();
            base.OnClosed(e);
        }
    }
}
