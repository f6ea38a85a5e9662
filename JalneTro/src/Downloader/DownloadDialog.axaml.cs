/*
 * Asks the user whether to install a newer version, binding an UpdatePromptState as DataContext.
 * OK starts the update through Updater, while Escape or Cancel close the hosting window.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace JalneTro.Downloader
{
	public partial class DownloadDialog : UserControl
	{
		private readonly UpdatePromptState _state;

		public bool IsPreparing => _state.IsPreparing;

		public DownloadDialog() : this("0.0.0", "0.0.0") { }

		internal DownloadDialog(string installedVersion, string newVersion)
		{
			InitializeComponent();
			_state = new UpdatePromptState(installedVersion, newVersion);
			DataContext = _state;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				Dismiss();
				e.Handled = true;
			}

			base.OnKeyDown(e);
		}

		private async void BtnOK(object sender, RoutedEventArgs e)
		{
			// A refused start ends the handler, so repeated OK clicks do not launch a second
			// update.
			if (!_state.TryBeginUpdate())
			{
				return;
			}

			try
			{
				// Awaiting an empty Background-priority callback lets queued higher-priority UI
				// work run before the update starts.
				await Dispatcher.UIThread.InvokeAsync(() =>
				{
				}, DispatcherPriority.Background);
				// A false result and a thrown exception both end in PreparationFailed.
				if (!await Updater.ApplyUpdateAsync(_state.NewVersion))
				{
					_state.PreparationFailed();
				}
			}
			catch (Exception exception)
			{
				App.Log.Error("Could not begin update.", exception);
				_state.PreparationFailed();
			}
		}

		private void BtnCancel(object sender, RoutedEventArgs e)
		{
			Dismiss();
		}

		private void Dismiss()
		{
			// While preparing, dismissal is ignored and the window stays open.
			if (_state.IsPreparing)
			{
				return;
			}

			(TopLevel.GetTopLevel(this) as Window)?.Close();
		}
	}
}
